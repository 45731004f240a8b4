using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameEvent;
using HarmonyLib;
using UnityEngine;

namespace UCHClasses
{
	/// <summary>
	/// Drives the effects no patch can catch: every living instance of a class finds its character, its
	/// signs and its rewards here, on a regular scan and every frame.
	/// </summary>
	internal class Runtime : MonoBehaviour
	{
		private static Runtime instance;

		private void Awake()
		{
			instance = this;
		}

		// The F key, for player-bound effects. KeyHeld is the live state; keyDown is an edge each reader
		// may consume once, so a second reader can no longer eat the press the first one was waiting for.
		internal static bool KeyHeld { get; private set; }
		private static bool keyDown;

		internal static bool TakeKeyDown()
		{
			// Reading clears the edge, so only the first reader after a press sees it.
			bool pressed = keyDown;
			keyDown = false;
			return pressed;
		}

		// One tag for deaths caused by a class explosion.
		internal const string BombCause = "ClassBomb";

		internal static void Flash(string text)
		{
			flash = text;
			flashUntil = Time.unscaledTime + 2.5f;
			Plugin.LogVerbose("[Class] " + text);
		}

		// While the classes are chosen, the timer is on.
		internal static bool Selecting { get; private set; }

		/// <summary>
		/// Seconds left on the class selection clock.
		/// </summary>
		internal static float SelectTimeLeft
		{
			// The clock never shows less than zero, also when the setting is changed mid-count.
			get { return Mathf.Max(0f, selectStarted + Plugin.SelectTime.Value - Time.unscaledTime); }
		}

		// Whether the timer keeps the match from starting. Once every player has confirmed a class, the
		// clock is free again.
		internal static bool HoldStart
		{
			get
			{
				// Outside selection or with classes off, the start is never held.
				if (!Selecting || !Classes.Active) return false;
				float elapsed = Time.unscaledTime - selectStarted;
				if (elapsed >= Plugin.SelectTime.Value) return false;
				var players = Classes.Players();
				// With no players yet, the start is held for at most 10 seconds.
				if (players.Count == 0) return elapsed < 10f;
				foreach (var c in players)
					if (!Classes.State(c.networkNumber).Confirmed)
						return true;
				return false;
			}
		}

		private GameControl controller;
		// Reset whenever a new match controller appears.
		private GameControl.GamePhase phase;
		private float nextScan;
		private const float ScanInterval = 0.1f;
		private static float selectStarted;

		// Round count and the first player to finish this round.
		internal static int Round { get; private set; }
		private static GameControl signsController;
		private static int roundWinner;

		/// <summary>
		/// Direction and end time of each player's dash, so a hit can tell whether the dash was heading
		/// towards it.
		/// </summary>
		private static readonly Dictionary<int, KeyValuePair<float, float>> dashes =
			new Dictionary<int, KeyValuePair<float, float>>();

		internal static void NoteDash(int number, float direction, float seconds)
		{
			dashes[number] = new KeyValuePair<float, float>(direction, Time.time + seconds);
		}

		internal static bool DashingTowards(int number, float direction)
		{
			KeyValuePair<float, float> d;
			// The dash only counts until its end time and only if its direction has the same sign
			// as the one asked about; a direction of 0 never matches.
			return dashes.TryGetValue(number, out d) && Time.time < d.Value && d.Key * direction > 0f;
		}

		/// <summary>
		/// Every coin the player carries is dropped where it is, through the game's own drop command.
		/// A Hoarder keeps them.
		/// </summary>
		internal static void DropCoins(Character c, string by)
		{
			// Only the client with authority over the character sends the drop commands.
			if (c == null || !c.hasAuthority) return;
			if (Classes.Of(c) == ClassId.Hoarder) return;
			int dropped = 0;
			// The coin list is copied first, since the drop command can change the live list while
			// it is walked.
			foreach (var coin in Coin.AllCoins.ToArray())
			{
				if (coin == null) continue;
				// carried by them, and with a network object to drop
				if (coin.Carrier != c || coin.NetSurrogate == null) continue;
				c.CallCmdDroppedCoin(coin.NetSurrogate.netId, coin.transform.position, false);
				dropped++;
			}
			if (dropped > 0)
			{
				// The count is reset only when a coin was dropped, after all drop commands are
				// sent.
				c.CoinsCollected = 0;
				Flash(string.Format("{0} dropped {1} coin(s) in {2}", Classes.DisplayName(c), dropped, by));
			}
		}

		// The shields currently shown, per player.
		private static readonly Dictionary<int, GameObject> shields = new Dictionary<int, GameObject>();

		internal static bool ShieldIsUp(int number)
		{
			return shields.ContainsKey(number);
		}

		/// <summary>
		/// A shield covers the side its holder faces, so the test runs on where the danger comes from.
		/// </summary>
		internal static bool ShieldCovers(Character target, Vector2 from)
		{
			if (target == null || !shields.ContainsKey(target.networkNumber)) return false;
			// Positive when the danger lies on the side the sprite faces; danger level with the
			// holder on x counts as uncovered.
			return (from.x - target.transform.position.x) * target.FlipSpriteX > 0f;
		}

		internal static void ShowShield(int number, bool on)
		{
			GameObject old;
			if (shields.TryGetValue(number, out old))
			{
				if (old != null) UnityEngine.Object.Destroy(old);
				shields.Remove(number);
			}
			Character c = Classes.Find(number);
			// The old shield is always removed first, so calling with on false only takes it down.
			if (!on || c == null) return;

			// with its own art the shield is a full disc, otherwise a narrow bar in front of the player
			bool drawn = Visuals.Art("shield") != null;
			var obj = Visuals.Dot(c, c.transform.position, new Color(0.45f, 0.75f, 1f, 0.6f), 1f, "shield");
			obj.transform.SetParent(c.transform, false);
			obj.transform.localScale = drawn ? new Vector3(1.5f, 1.5f, 1f) : new Vector3(0.28f, 1.5f, 1f);
			obj.transform.localPosition = new Vector3(0.6f * c.FlipSpriteX, 0f, 0f);
			obj.GetComponent<SpriteRenderer>().sortingOrder += 2;
			shields[number] = obj;
		}

		/// <summary>
		/// The rope follows both ends, so it has to run every frame, not on the scan tick: the holder
		/// moves, and the hook stays where it was thrown.
		/// </summary>
		private class Rope
		{
			public LineRenderer Line;
			public GameObject Hook;
			public Vector2 Target;
			public float Until;
		}

		private static readonly Dictionary<int, Rope> ropes = new Dictionary<int, Rope>();
		private static readonly List<int> doneRopes = new List<int>();

		internal static void ShowRope(int number, Vector2 target, float seconds)
		{
			Rope old;
			if (ropes.TryGetValue(number, out old))
			{
				if (old.Line != null) UnityEngine.Object.Destroy(old.Line.gameObject);
				if (old.Hook != null) UnityEngine.Object.Destroy(old.Hook);
				ropes.Remove(number);
			}

			Character c = Classes.Find(number);
			// A length of zero or less only removes the old rope; LateUpdate uses this to end a
			// rope.
			if (seconds <= 0f || c == null) return;
			// the hook art is drawn at 45 degrees; without art there is no hook
			GameObject hook = null;
			if (Visuals.Art("hook") != null)
			{
				hook = Visuals.Dot(c, target, Color.white, 0.8f,"hook");
				Vector2 d = target - (Vector2)c.transform.position;
				hook.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 45f);
			}
			ropes[number] = new Rope
			{
				Line = Visuals.Line(c, new Color(0.95f, 0.85f, 0.55f, 1f), 0.09f),
				Hook = hook,
				Target = target,
				Until = Time.time + seconds,
			};
		}

		// One sprite on a player, for as long as the effect runs. Only shown where the art exists.
		internal static void ShowAttached(int number, string artName, Vector3 offset, float size, float seconds, bool flip = false)
		{
			Character c = Classes.Find(number);
			if (c == null || Visuals.Art(artName) == null) return;
			var obj = Visuals.Dot(c, c.transform.position + offset, Color.white, size, artName);
			obj.transform.SetParent(c.transform, true);
			var sprite = obj.GetComponent<SpriteRenderer>();
			sprite.flipX = flip;
			sprite.sortingOrder += 2;
			UnityEngine.Object.Destroy(obj, seconds);
		}

		// Small signs above a player: armour while it is up, one per remaining cat life, a mark while
		// an Avenger has marked the player.
		private class Signs
		{
			public string Key = "";
			public readonly List<GameObject> Objects = new List<GameObject>();
		}

		private static readonly Dictionary<Character, Signs> signs = new Dictionary<Character, Signs>();

		private static void UpdateSigns(Character c, List<Character> players)
		{
			var wanted = new List<string>();
			if (Classes.Active && signsController != null && Classes.Alive(c))
			{
				PlayerState s = Classes.State(c.networkNumber);
				if (s.Class == ClassId.Tank && !s.TankUsed) wanted.Add("armour");
				if (s.Class == ClassId.Cat) for (int i = 0; i < s.CatLives; i++) wanted.Add("life");
				foreach (var o in players)
				{
					PlayerState p = Classes.State(o.networkNumber);
					if (o != c && p.Class == ClassId.Avenger && p.Mark == c.networkNumber)
					{
						wanted.Add("mark");
						break;
					}
				}
			}
			// Only signs with art of their own. A bare dot above a head says nothing.
			wanted.RemoveAll(n => Visuals.Art(n) == null);
			string key = string.Join(",", wanted.ToArray());

			Signs ours;
			if (!signs.TryGetValue(c, out ours))
			{
				// No entry is made for a character that has never needed a sign.
				if (wanted.Count == 0) return;
				ours = new Signs();
				signs[c] = ours;
			}
			// The signs are rebuilt only when the set of names changes, not on every scan.
			if (ours.Key == key) return;

			ours.Key = key;
			foreach (var obj in ours.Objects)
				if (obj != null) UnityEngine.Object.Destroy(obj);
			ours.Objects.Clear();

			// one row above the head, centred on the player
			for (int i = 0; i < wanted.Count; i++)
			{
				// Centred row, 0.46 apart: three signs sit at -0.46, 0 and 0.46.
				float x = (i - (wanted.Count - 1) / 2f) * 0.46f;
				var obj = Visuals.Dot(c, c.transform.position + new Vector3(x, 1.35f, 0f), Color.white, 0.42f, wanted[i]);
				obj.transform.SetParent(c.transform, true);
				obj.GetComponent<SpriteRenderer>().sortingOrder += 3;
				ours.Objects.Add(obj);
			}
		}

		private void LateUpdate()
		{
			// Both follow the wearer, so they have to run every frame, not on the scan tick.
			foreach (var kv in shields)
			{
				Character c = Classes.Find(kv.Key);
				if (c == null || kv.Value == null) continue;
				kv.Value.transform.localPosition = new Vector3(0.6f * c.FlipSpriteX, 0f, 0f);
				kv.Value.GetComponent<SpriteRenderer>().flipX = c.FlipSpriteX < 0;
			}

			doneRopes.Clear();
			foreach (var kv in ropes)
			{
				Character c = Classes.Find(kv.Key);
				if (c == null || kv.Value.Line == null || Time.time >= kv.Value.Until)
				{
					doneRopes.Add(kv.Key);
					continue;
				}
				kv.Value.Line.SetPosition(0, c.transform.position);
				kv.Value.Line.SetPosition(1, new Vector3(kv.Value.Target.x, kv.Value.Target.y, c.transform.position.z));
			}
			// Ropes are removed after the loop, since the dictionary cannot change while it is
			// walked.
			foreach (int number in doneRopes) ShowRope(number, Vector2.zero, 0f);
		}

		// Whether abilities may be used right now.
		internal static bool AbilitiesAllowed { get; private set; } = true;
		// True while there is no match controller.
		internal static bool InLobby { get; private set; } = true;

		private static string flash = "";
		private static float flashUntil;

		// Holds the slow motion and puts it out with a reset to the game speed.
		private static Coroutine slowMo;
		private static float slowMoUntil;

		private GUIStyle style;

		private void Update()
		{
			KeyHeld = UnityEngine.Input.GetKey(Plugin.AbilityKey.Value);
			if (UnityEngine.Input.GetKeyDown(Plugin.AbilityKey.Value))
				keyDown = true;

			var lobby = LobbyManager.instance;
			var game = lobby != null ? lobby.CurrentGameController : null;
			// A controller change, including to none, resets all match state before anything else
			// reads it.
			if (game != controller)
			{
				controller = game;
				// Resetting the phase makes the next frame report the controller's current phase
				// as a change.
				phase = default(GameControl.GamePhase);
				// a fresh controller is a fresh match
				foreach (var s in Classes.AllStates) s.ResetMatch();
				ClearTrail();
				RestoreHidden();
				Undisguise();
				Round = 0;
				roundWinner = 0;
				Selecting = game is VersusControl && Plugin.SelectAtStart.Value && Classes.Active;
				selectStarted = Time.unscaledTime;
				if (Selecting) Plugin.LogVerbose("[Class] New match: class sheet open, the start waits");
			}
			// The clock only runs while the match waits at its start.
			if (Selecting && game != null && game.Phase != GameControl.GamePhase.STARTUP)
				selectStarted = Time.unscaledTime;
			bool running = game != null && (game.Phase == GameControl.GamePhase.PLACE
				|| game.Phase == GameControl.GamePhase.PICK || game.Phase == GameControl.GamePhase.PLAY
				|| game.Phase == GameControl.GamePhase.RESULTS);
			// Selection closes once the match is past its start, or at the start as soon as
			// nothing holds it.
			if (Selecting && (running || (game != null && game.Phase == GameControl.GamePhase.STARTUP && !HoldStart)))
			{
				Selecting = false;
				Plugin.LogVerbose("[Class] Class sheet closed, the match goes on");
			}

			InLobby = game == null;
			if (game == null)
			{
				AbilitiesAllowed = true;
			}
			else
			{
				var current = game.Phase;
				// OnPhaseChanged runs before phase is updated, so it sees the phase being entered
				// exactly once.
				if (current != phase) { OnPhaseChanged(current); phase = current; }
				// abilities answer only the phases where the players run
				AbilitiesAllowed = phase == GameControl.GamePhase.PICK || phase == GameControl.GamePhase.PLAY;
			}

			// The scan runs on unscaled time, so slow motion does not slow the class checks.
			if (Time.unscaledTime < nextScan)
				return;
			nextScan = Time.unscaledTime + ScanInterval;
			Scan();
		}

		private void OnPhaseChanged(GameControl.GamePhase to)
		{
			// Entering PICK starts a new round: counter up, winner cleared, round states reset,
			// the old trail gone, then the round setup.
			if (to == GameControl.GamePhase.PICK)
			{
				++Round;
				roundWinner = 0;
				foreach (var s in Classes.AllStates) s.ResetRound();
				ClearTrail();
				StartRound();
			}
			else if (to != GameControl.GamePhase.PLACE && to != GameControl.GamePhase.PLAY)
			{
				Undisguise();
			}
			// Hidden Stealth pieces are shown again when building starts.
			if (to == GameControl.GamePhase.PLACE)
				RestoreHidden();
		}

		/// <summary>
		/// The look is the whole deceit: the character gets another animal's sprite override on its
		/// animator; coins and goal are untouched.
		/// </summary>
		private static readonly List<Character> disguised = new List<Character>();

		private static void StartRound()
		{
			if (!Classes.Active) return;
			var players = Classes.Players();
			foreach (var c in players)
			{
				// Copycat, Lucky and treasure choices are made only for local players; a Copycat's
				// pick is sent so the others learn it.
				if (!Classes.IsLocal(c)) continue;
				PlayerState s = Classes.State(c.networkNumber);
				if (s.Chosen == ClassId.Copycat)
				{
					var pool = new List<ClassId>();
					foreach (var other in players)
					{
						ClassId cls = Classes.Of(other);
						if (other != c && cls != ClassId.None) pool.Add(cls);
					}
					// With no other class in play the Copycat has no class for the round.
					s.Class = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : ClassId.None;
					ClassNet.SendAssign(c.networkNumber, s.Class);
					Flash(Classes.DisplayName(c) + " copies " + ClassDefs.Get(s.Class).Name);
				}
				if (s.Class == ClassId.Lucky)
					s.MirrorFrom = Time.time + UnityEngine.Random.Range(4f, 20f);
				if (s.Class == ClassId.TreasureHunter)
				{
					// a piece built by any player; the level's own blocks have no owner and stay out
					var pieces = new List<Placeable>();
					foreach (var p in Placeable.AllPlaceables)
						if (p != null && p.Placed && p.placedByPlayerNumber > 0 && !p.MarkedForDestruction && !(p is Coin))
							pieces.Add(p);
					if (pieces.Count > 0)
					{
						s.TreasurePos = pieces[UnityEngine.Random.Range(0, pieces.Count)].transform.position + new Vector3(0f, 1.4f, 0f);
						s.HasTreasure = true;
						s.TreasureObj = Visuals.Dot(c, s.TreasurePos, new Color(1f, 0.85f, 0.15f, 0.95f), Visuals.Art("treasure") != null ? DwarfHeight : 0.55f, "treasure");
						Plugin.LogVerbose(string.Format("[Class] Treasure for player {0} at {1}", s.Number, s.TreasurePos));
					}
				}
			}

			// every client computes the same look from the same shared round counter
			foreach (var c in players)
			{
				if (Classes.Of(c) != ClassId.Doppelganger) continue;
				var others = new List<Character>();
				foreach (var o in players)
					if (o.networkNumber != c.networkNumber) others.Add(o);
				if (others.Count == 0) continue;
				// Sorting by network number fixes the order, so the index below lands on the same
				// player everywhere.
				others.Sort((a, b) => a.networkNumber.CompareTo(b.networkNumber));
				// Round and network numbers are the same on every client, so every client picks
				// the same animal. With three others sorted by number, Round 2 and player 4 pick
				// others[6 % 3], the first of them.
				Character lookalike = others[(Round + c.networkNumber) % others.Count];
				SetLook(c, lookalike.CharacterSprite);
				disguised.Add(c);
				Plugin.LogVerbose(string.Format("[Class] Player {0} looks like a {1} this round", c.networkNumber, lookalike.CharacterSprite));
			}
		}

		private static void SetLook(Character c, Character.Animals animal)
		{
			var lib = CharacterSpriteManager.GetInstance().GetCharacterSprites(animal);
			var animator = Classes.Animator(c);
			if (lib != null && animator != null && lib.CharacterSpriteOverride != null)
				animator.runtimeAnimatorController = lib.CharacterSpriteOverride;
		}

		private static void Undisguise()
		{
			foreach (var c in disguised)
				if (c != null) SetLook(c, c.CharacterSprite);
			disguised.Clear();
		}

		/// <summary>
		/// Every coin currently carried by the victim moves to the thief, and the tallies follow.
		/// </summary>
		internal static void StealCoins(int thiefNumber, int victimNumber)
		{
			Character thief = Classes.Find(thiefNumber);
			Character victim = Classes.Find(victimNumber);
			if (thief == null || victim == null) return;
			int moved = 0;
			foreach (var coin in Coin.AllCoins)
			{
				if (coin == null || coin.Carrier != victim) continue;
				// The carrier is written straight into the coin's private field, so the coin
				// follows the thief without a drop and pickup.
				coinCarrier(coin) = thief;
				// The victim's tally never falls below zero, even if it was already lower than the
				// coins it carried.
				victim.CoinsCollected = Mathf.Max(0, victim.CoinsCollected - 1);
				thief.CoinsCollected++;
				moved++;
			}
			if (moved > 0)
				Flash(string.Format("{0} stole {1} coin(s) from {2}", Classes.DisplayName(thief), moved, Classes.DisplayName(victim)));
		}

		private static readonly AccessTools.FieldRef<Coin, Character> coinCarrier =
			AccessTools.FieldRefAccess<Coin, Character>("carrier");

		// A fuse over a player, shown for the given seconds.
		internal static void ShowFuse(int number, float seconds)
		{
			Character c = Classes.Find(number);
			if (c == null) return;
			var obj = Visuals.Dot(c, c.transform.position + new Vector3(0f, 1.1f, 0f),
				new Color(1f, 0.2f, 0.1f, 0.95f), Visuals.Art("fuse") != null ? 0.8f : 0.45f, "fuse");
			obj.transform.SetParent(c.transform, true);
			obj.GetComponent<SpriteRenderer>().sortingOrder += 3;
			UnityEngine.Object.Destroy(obj, seconds);
		}

		/// <summary>
		/// A growing ring out to the radius of a push or pull, so it reads as a wave rather than two
		/// bodies jumping.
		/// </summary>
		internal static void ShowRing(int source, Vector2 pos, float radius)
		{
			if (instance == null) return;
			var obj = Visuals.Dot(Classes.Find(source), pos, new Color(1f, 1f, 1f, 0.35f), 0.3f, "ring");
			instance.StartCoroutine(instance.GrowRing(obj, radius * 2f));
		}

		private IEnumerator GrowRing(GameObject go, float diameter)
		{
			const float seconds = 0.25f;
			// The ring stops growing early if its object has been destroyed.
			for (float t = 0f; t < seconds && go != null; t += Time.deltaTime)
			{
				float d = Mathf.Lerp(0.3f, diameter, t / seconds);
				go.transform.localScale = new Vector3(d, d, 1f);
				yield return null;
			}
			if (go != null) UnityEngine.Object.Destroy(go);
		}

		/// <summary>
		/// An explosion kills every local player in range, unless a shield faces it. Another
		/// Demolitionist caught in it explodes in turn, once.
		/// </summary>
		internal static void Explode(int source, Vector2 pos, float radius)
		{
			var boom = Visuals.Dot(Classes.Find(source), pos, new Color(1f, 0.55f, 0.1f, 0.6f), radius * 2f, "explosion");
			boom.GetComponent<SpriteRenderer>().sortingOrder += 3;
			UnityEngine.Object.Destroy(boom, 0.35f);

			var dying = new List<Character>();
			foreach (var c in Classes.Players())
			{
				// Only characters this client controls are killed here; every client runs the same
				// blast for its own players.
				if (!Classes.IsLocal(c) || !c.hasAuthority || !Classes.Alive(c)) continue;
				if (Vector2.Distance(c.transform.position, pos) > radius) continue;
				var caught = Classes.State(c.networkNumber);
				// A Demolitionist that has not used its blast, or has one counting down, is set
				// off now; marking it used and clearing the countdown means it chains only once.
				if (c.networkNumber != source && caught.Class == ClassId.Demolitionist)
				{
					if (!caught.UsedThisRound || caught.ExplodeAt > 0f)
					{
						caught.UsedThisRound = true;
						caught.ExplodeAt = 0f;
						dying.Add(c);
					}
				}
				// The source is never covered by its own shield; anyone else with a shield facing
				// the blast survives it.
				if (c.networkNumber != source && ShieldCovers(c, pos))
					Flash(Classes.DisplayName(c) + ": shield held against the explosion");
				else
					try { c.KillCharacter(BombCause, false, source, false); }
					catch (Exception err)
					{
						Plugin.LogVerbose(string.Format("[Effect] Explosion: death of player {0} ended with {1}", c.networkNumber, err.GetType().Name));
					}
			}
			Plugin.LogVerbose(string.Format("[Effect] Player {0} exploded at {1}", source, pos));

			// Chain blasts are sent after the loop, so the list of players is not walked again
			// while it is being changed.
			foreach (var c in dying)
			{
				Flash(Classes.DisplayName(c) + ": chain reaction");
				ClassNet.SendEffect(EffectKind.Explode, c.networkNumber, 0, c.transform.position,
					Mathf.Min(6f, radius * 1.5f));
			}
		}

		/// <summary>
		/// Destroys the placed piece with the given id, unless it is already marked for destruction.
		/// </summary>
		internal static void DestroyPiece(int source, int id)
		{
			// A copy, since destroying a piece can change the live list.
			foreach (var piece in Placeable.AllPlaceables.ToArray())
			{
				if (piece == null || piece.ID != id || piece.MarkedForDestruction) continue;
				// the game's own event for who destroyed the piece
				GameEventManager.SendEvent(new DestroyPieceEvent(piece, source));
				piece.DestroySelfIn(false, true, 0.05f);
				Plugin.LogVerbose(string.Format("[Effect] Piece '{0}' wrecked by player {1}", piece.name, source));
				// The ids are taken as unique: the first match ends the search.
				break;
			}
		}

		// The sticky trail: points on the ground that slow down every other player.
		private class TrailPoint
		{
			public Vector2 Pos;
			public int Owner;
			public float Expire;
			public GameObject Obj;
		}

		private const float TrailLife = 4f;
		private const float TrailStep = 0.45f;
		private const float TrailRadius = 0.7f;
		private static readonly List<TrailPoint> trail = new List<TrailPoint>();

		private static void ClearTrail()
		{
			foreach (var p in trail)
				if (p.Obj != null) UnityEngine.Object.Destroy(p.Obj);
			trail.Clear();
		}

		private void Scan()
		{
			var players = Classes.Players();
			float now = Time.time;
			// The first player seen with Success while abilities are allowed becomes the round
			// winner; it stays fixed until the next PICK resets it.
			if (roundWinner == 0 && controller != null && AbilitiesAllowed)
				foreach (var c in players)
					if (c.Success) { roundWinner = c.networkNumber; break; }

			// Walking backwards lets entries be removed without skipping the next one.
			for (int i = trail.Count - 1; i >= 0; i--)
				if (now >= trail[i].Expire)
				{
					if (trail[i].Obj != null) UnityEngine.Object.Destroy(trail[i].Obj);
					trail.RemoveAt(i);
				}

			foreach (var c in players)
			{
				PlayerState s = Classes.State(c.networkNumber);
				bool local = Classes.IsLocal(c);
				if (local) Classes.RestoreSaved(c);
				ClassId cls = Classes.Of(c);
				ApplyScale(c, cls);
				// a Fireproof player clears the trail it walks over
				if (cls == ClassId.Fireproof && Classes.Alive(c))
				{
					// Backwards for the same reason as the expiry pass: points are removed while
					// walking the list.
					for (int i = trail.Count - 1; i >= 0; i--)
						if (Vector2.Distance(trail[i].Pos, c.transform.position) <= TrailRadius)
						{
							if (trail[i].Obj != null) UnityEngine.Object.Destroy(trail[i].Obj);
							trail.RemoveAt(i);
						}
				}

				// The signs read the controller from this static copy, since UpdateSigns is
				// static.
				signsController = controller;
				UpdateSigns(c, players);
				// A new point is only laid once the player has moved TrailStep (0.45) from the
				// last one, so standing still lays no more points.
				if (cls == ClassId.Sticky && AbilitiesAllowed && controller != null
					&& Classes.Alive(c)
					&& c.OnGround && Vector2.Distance(c.transform.position, s.LastTrail) >= TrailStep)
				{
					s.LastTrail = c.transform.position;
					// a touch below the centre, at the feet
					var pos = c.transform.position + new Vector3(0f, -0.35f * c.transform.localScale.y, 0f);
					trail.Add(new TrailPoint
					{
						Pos = c.transform.position,
						Owner = c.networkNumber,
						Expire = now + TrailLife,
						Obj = Visuals.Dot(c, pos, new Color(1f, 0.8f, 0.1f, 0.75f), Visuals.Art("slime") != null ? 0.8f : TrailStep, "slime")
					});
				}

				if (local && Classes.Active)
				{
					// Slider and Fireproof are never held up by the trail, and a player's own
					// points never slow it.
					if (Classes.Alive(c) && cls != ClassId.Slider && cls != ClassId.Fireproof)
						foreach (var p in trail)
							if (p.Owner != c.networkNumber && Vector2.Distance(p.Pos, c.transform.position) <= TrailRadius)
							{
								// StuckUntil is pushed 0.3 s ahead on each scan the player stands
								// in the trail, so the slowdown ends about 0.3 s after leaving it.
								s.StuckUntil = now + 0.3f;
								break;
							}

					if (cls == ClassId.Thief && Classes.Alive(c) && now >= s.CooldownUntil)
					{
						foreach (var coin in Coin.AllCoins)
						{
							Character carrier = coin != null ? coin.Carrier : null;
							if (carrier == null || carrier == c) continue;
							if (Vector2.Distance(carrier.transform.position, c.transform.position) > 1.1f) continue;
							// The cooldown starts on any attempt in reach, also a blocked or
							// missed one, so the thief tries at most once a second.
							s.CooldownUntil = now + 1f;
							// shield held; lucky: a roll
							if (ShieldCovers(carrier, c.transform.position)) break;
							if (Classes.Of(carrier) == ClassId.Lucky && UnityEngine.Random.value < 0.25f)
							{
								Flash(Classes.DisplayName(carrier) + ": lucky, the thief missed");
								break;
							}
							// The theft goes out as an effect so every client moves the coins, not
							// only this one.
							ClassNet.SendEffect(EffectKind.Steal, c.networkNumber, carrier.networkNumber, Vector2.zero, 0f);
							break;
						}
					}

					if (s.HasTreasure)
					{
						// The treasure is picked up within 1 block of its spot, and only by a
						// living hunter.
						if (!s.CarryTreasure && Classes.Alive(c) && Vector2.Distance(c.transform.position, s.TreasurePos) <= 1f)
						{
							s.CarryTreasure = true;
							if (s.TreasureObj != null)
							{
								s.TreasureObj.transform.SetParent(c.transform, true);
								s.TreasureObj.transform.position = c.transform.position + new Vector3(0f, 1.3f, 0f);
							}
							Flash(Classes.DisplayName(c) + " found the treasure");
						}
						// dropped, if the treasure hunter dies before bringing it home
						else if (s.CarryTreasure && (c.Dead || c.Dying))
						{
							s.ClearTreasure();
							Flash(Classes.DisplayName(c) + " lost the treasure");
						}
						else if (s.CarryTreasure && c.Success && ScoreKeeper.Instance != null)
						{
							// bringing it home is worth an extra point
							s.ClearTreasure();
							ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.PLAYERTRAP, c.networkNumber), false);
							Flash(Classes.DisplayName(c) + " brought the treasure home");
						}
					}

					// the bet pays off when the bet-on player wins the round
					if (cls == ClassId.Gambler && roundWinner > 0 && !s.BetPaid)
					{
						// BetPaid is set before checking the bet, so a lost bet is settled too and
						// the bet is judged once per round.
						s.BetPaid = true;
						// A bet on oneself never pays.
						if (s.Bet == roundWinner && s.Bet != c.networkNumber && ScoreKeeper.Instance != null)
						{
							ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.PLAYERTRAP, c.networkNumber), false);
							Flash(Classes.DisplayName(c) + " won the bet");
						}
					}

					// the underdog's bonus comes when a player in last place reaches the goal
					if (c.Success && !s.ReachedGoal && controller != null)
					{
						// ReachedGoal makes the goal count once per round, so the bonus cannot be
						// awarded again on later scans.
						s.ReachedGoal = true;
						// The last place is checked at the moment of reaching the goal, before
						// this round's points are added.
						if (cls == ClassId.Underdog && IsLast(c.networkNumber) && ScoreKeeper.Instance != null)
						{
							ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.PLAYERTRAP, c.networkNumber), false);
							Flash(Classes.DisplayName(c) + ": Underdog bonus");
						}
					}
				}
			}
		}

		// How tall a dwarf's body stands, in blocks.
		private const float DwarfHeight = 0.9f;

		// The tallest solid height seen per character, per unit of scale. Halving the scale halves the
		// reading too, so the stature has to be remembered from a moment it was honest.
		private static readonly Dictionary<int, float> heightPerScale = new Dictionary<int, float>();

		private static float SolidHeight(Character c)
		{
			float low = float.MaxValue;
			float high = float.MinValue;
			foreach (var col in c.GetComponentsInChildren<Collider2D>())
			{
				if (!col.enabled || col.isTrigger) continue;
				low = Mathf.Min(low, col.bounds.min.y);
				high = Mathf.Max(high, col.bounds.max.y);
			}
			// Without an enabled solid collider the height is 0, and the dwarf then keeps the
			// plain 0.72 factor until an honest reading exists.
			return high > low ? high - low : 0f;
		}

		// Characters currently scaled by their class, so their scale is put back once the class is gone.
		private static readonly HashSet<int> scaled = new HashSet<int>();

		/// <summary>
		/// The character's scale is its whole body, so it is the one knob that serves both sizes. The
		/// match's character scale is multiplied in so it keeps working. A dwarf is capped to a fixed
		/// height in blocks.
		/// </summary>
		private static void ApplyScale(Character c, ClassId cls)
		{
			float factor = cls == ClassId.Giant ? 1.3f : (cls == ClassId.Dwarf ? 0.72f : 1f);
			int id = c.GetInstanceID();
			// Classes without a size change leave the scale alone, unless this character was
			// scaled before and has to be put back once.
			if (factor == 1f && !scaled.Contains(id)) return;

			float world = Modifiers.GetInstance().CharacterScale;
			float scale = world * factor;
			if (cls == ClassId.Dwarf)
			{
				float height = SolidHeight(c);
				if (height > 0.01f && c.transform.localScale.y > 0.01f)
				{
					// Height per unit of scale: a body 1.8 blocks tall at scale 1 gives 1.8, so
					// the dwarf scale is capped at 0.9 / 1.8 = 0.5.
					float per = height / c.transform.localScale.y;
					// Only the largest reading is kept, because readings taken while already
					// shrunk or crouched come out smaller and would shrink the dwarf further each
					// scan.
					if (!heightPerScale.ContainsKey(id) || per > heightPerScale[id])
					{
						heightPerScale[id] = per;
						Plugin.LogVerbose(string.Format(
							"[Class] Dwarf {0}: body is {1:F2} blocks tall per unit of scale, scale becomes {2:F2}",
							c.networkNumber, per, Mathf.Min(scale, DwarfHeight / per)));
					}
				}
				float remembered;
				if (heightPerScale.TryGetValue(id, out remembered) && remembered > 0.01f)
					scale = Mathf.Min(scale, DwarfHeight / remembered);
			}

			// The scale is only written when it differs, so the transform is not touched on every
			// scan.
			if (Mathf.Abs(c.transform.localScale.x - scale) > 0.001f)
				c.transform.localScale = new Vector3(scale, scale, scale);
			// The mark is dropped only after the scale has been put back to the match's scale.
			if (factor == 1f) scaled.Remove(id);
			else scaled.Add(id);
		}

		// Total points, for the underdog check. False when a total cannot be had.
		private static bool Totals(int number, out int mine, out int lowestOther, out int highestOther)
		{
			mine = 0; lowestOther = int.MaxValue; highestOther = int.MinValue;
			var keeper = ScoreKeeper.Instance;
			if (keeper == null) return false;
			bool found = false;
			// each player counts only once
			var seen = new HashSet<int>();
			foreach (var c in Classes.Players())
			{
				GamePlayer g = c.AssociatedGamePlayer;
				// A character without a game player is skipped, and a number already seen is not
				// counted twice.
				if (g == null || !seen.Add(c.networkNumber)) continue;
				int total = keeper.GetPlayerTotal(g);
				if (c.networkNumber == number) { mine = total; found = true; }
				else { lowestOther = Mathf.Min(lowestOther, total); highestOther = Mathf.Max(highestOther, total); }
			}
			// The check needs both this player and at least one other with a game player; alone in
			// the match, or without a game player, there is no total to compare.
			return found && lowestOther != int.MaxValue;
		}

		internal static bool IsLast(int number)
		{
			int mine, low, high;
			// Last means no other total is lower and at least one is higher; with every total
			// equal, nobody is last. With totals 2, 5 and 7, the player on 2 is last.
			return Totals(number, out mine, out low, out high) && mine <= low && mine < high;
		}

		internal static bool IsLeader(int number)
		{
			int mine, low, high;
			// The test passes only when this player is above every other player.
			return Totals(number, out mine, out low, out high) && mine > high;
		}

		// Renderers hidden and sprites faded for Stealth pieces, with their original colours.
		private static readonly List<Renderer> hidden = new List<Renderer>();
		private static readonly List<KeyValuePair<SpriteRenderer, Color>> faded =
			new List<KeyValuePair<SpriteRenderer, Color>>();

		// An Architect's pieces cannot be destroyed. A Stealth's pieces are hidden from other players;
		// a local Wrecker still sees them, faded.
		internal static void OnPlaced(Placeable piece, int playerNumber)
		{
			if (piece == null) return;
			if (Classes.Of(playerNumber) == ClassId.Architect)
			{
				// Architect pieces are only made indestructible, never hidden.
				piece.inDestructible = true;
				Plugin.LogVerbose(string.Format("[Class] Piece '{0}' of Architect player {1} is bomb-proof",
					piece.name, playerNumber));
				return;
			}
			// A local player's own Stealth pieces stay visible.
			if (Classes.Of(playerNumber) == ClassId.Stealth && !Classes.IsLocalNumber(playerNumber))
			{
				bool spotter = false;
				foreach (var p in Classes.Players())
					spotter |= Classes.IsLocal(p) && Classes.Of(p) == ClassId.Wrecker;
				int shown = 0;
				foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
				{
					if (!r.enabled) continue;
					var sprite = r as SpriteRenderer;
					// With a local Wrecker every sprite is faded to 30% alpha and kept in view;
					// other renderers stay visible. Without one, every enabled renderer is
					// switched off.
					if (spotter && sprite != null)
					{
						faded.Add(new KeyValuePair<SpriteRenderer, Color>(sprite, sprite.color));
						sprite.color = new Color(sprite.color.r, sprite.color.g, sprite.color.b, sprite.color.a * 0.3f);
					}
					else if (!spotter)
					{
						r.enabled = false;
						hidden.Add(r);
					}
					++shown;
				}
				Plugin.LogVerbose(string.Format("[Class] Piece '{0}' of Stealth player {1} hidden ({2} renderers)",
					piece.name, playerNumber, shown));
			}
		}

		private static void RestoreHidden()
		{
			foreach (var rend in hidden)
				if (rend != null) rend.enabled = true;
			hidden.Clear();
			foreach (var pair in faded)
				if (pair.Key != null) pair.Key.color = pair.Value;
			faded.Clear();
		}

		/// <summary>
		/// Starts a slow motion for the given real seconds. While one is running, another request is
		/// ignored.
		/// </summary>
		internal static void StartSlowMo(float seconds)
		{
			// A second request is dropped while one runs; it does not extend the first.
			if (instance == null || slowMo != null)
				return;
			slowMo = instance.StartCoroutine(instance.SlowMoRoutine(seconds));
		}

		private IEnumerator SlowMoRoutine(float seconds)
		{
			SlowMoActive = true;
			Flash("Slow motion");
			slowMoUntil = Time.unscaledTime + seconds;
			// The routine ends on unscaled time, so the slowed clock cannot stretch its length.
			while (Time.unscaledTime < slowMoUntil)
			{
				// a paused game is left paused
				// While SlowMoActive, the patched GameSpeed getter gives half the game speed.
				if (Time.timeScale > 0f) Time.timeScale = Modifiers.GetInstance().GameSpeed;
				yield return null;
			}
			// The handle is freed last, so a new slow motion can only start once the speed has
			// been restored.
			SlowMoActive = false;
			if (Time.timeScale > 0f) Time.timeScale = Modifiers.GetInstance().GameSpeed;
			slowMo = null;
		}

		internal static bool SlowMoActive { get; private set; }

		internal static void StopSlowMo()
		{
			if (SlowMoActive)
			{
				// Setting the end to zero lets the routine end on its next frame, where the speed
				// is restored and the handle freed.
				slowMoUntil = 0f;
				Flash("Slow motion cut short");
			}
		}

		// The last flash message and the class of every local player with its current state, from the
		// bottom of the screen upwards.
		private void OnGUI()
		{
			if (!Plugin.ShowHud.Value || !Classes.Active) return;
			if (style == null)
			{
				style = new GUIStyle(GUI.skin.label);
				style.fontSize = 14;
				style.fontStyle = FontStyle.Bold;
				style.normal.textColor = Color.white;
			}

			float x = 12f;
			float y = Screen.height - 28f;
			float now = Time.time;

			// Flash time is unscaled, so messages last 2.5 real seconds in slow motion too.
			if (Time.unscaledTime < flashUntil)
			{
				Shadowed(new Rect(x, y, 700f, 24f), flash);
				y -= 22f;
			}

			foreach (var c in Classes.Players())
			{
				if (!Classes.IsLocal(c)) continue;
				PlayerState s = Classes.State(c.networkNumber);
				// Players without a chosen class get no line; lines stack upwards 22 pixels apart.
				if (s.Chosen == ClassId.None) continue;
				string name = s.Chosen == ClassId.Copycat
					? "Copycat as " + ClassDefs.Get(s.Class).Name
					: ClassDefs.Get(s.Class).Name;
				string line = Classes.DisplayName(c) + ": " + name + Detail(s, now);
				Shadowed(new Rect(x, y, 700f, 24f), line);
				y -= 22f;
			}
		}

		private static string Detail(PlayerState s, float now)
		{
			switch (s.Class)
			{
				case ClassId.Sprinter:
				case ClassId.Stomper:
				case ClassId.Shover:
				case ClassId.Screamer:
					return now < s.CooldownUntil ? string.Format("  ({0:F1}s)", s.CooldownUntil - now) : "  (ready)";
				case ClassId.Carrier:
					if (s.CarryTarget > 0) return "  (carrying)";
					return now < s.CooldownUntil ? string.Format("  ({0:F1}s)", s.CooldownUntil - now) : "  (ready)";
				case ClassId.Grappler:
				case ClassId.Swapper:
				case ClassId.SlowMo:
				case ClassId.Ghost:
				case ClassId.Demolitionist:
					return s.UsedThisRound ? "  (used)" : "  (ready)";
				case ClassId.Wrecker:
					// Ready again three rounds after the last wreck; in the lobby it always shows
					// ready.
					int left = 3 - (Round - s.LastWreckRound);
					return !InLobby && left > 0 ? string.Format("  (in {0} round(s))", left) : "  (ready)";
				case ClassId.TreasureHunter:
					if (s.CarryTreasure) return "  (carrying the treasure)";
					return s.HasTreasure ? "  (treasure is out there)" : "";
				case ClassId.Gambler:
					return s.Bet > 0 ? string.Format("  (bet on player {0})", s.Bet) : "  (no bet, open the class menu)";
				case ClassId.Teleporter:
					if (s.UsedThisRound) return "  (used)";
					return s.HasMark ? "  (mark set)" : "  (ready)";
				case ClassId.Tank:
					return s.TankUsed ? "  (armour gone)" : "  (armour up)";
				case ClassId.Cat:
					return string.Format("  ({0} lives)", s.CatLives);
				case ClassId.Fireproof:
					return string.IsNullOrEmpty(s.ImmuneCause) ? "" : "  (immune: " + s.ImmuneCause + ")";
				case ClassId.Shield:
					return s.ShieldUp ? "  (shield up)" : "";
				case ClassId.Avenger:
					return s.Mark > 0 ? string.Format("  (marked: player {0})", s.Mark) : "";
				default:
					return "";
			}
		}

		// A label with a dark shadow one pixel down and right.
		private void Shadowed(Rect r, string text)
		{
			Color old = GUI.color;
			GUI.color = new Color(0f, 0f, 0f, 0.8f);
			GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
			GUI.color = old;
			GUI.Label(r, text, style);
		}
	}
}
