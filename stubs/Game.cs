// Stand-in for the game's own types, in the global namespace as the game has them: characters
// that run, jump, slide on walls and die, the lobby and match control with its phases, pieces,
// coins, the party box, projectiles and traps, the score keeper, the settings and modifiers, the
// animals' sprites, the controllers with their input receivers and the Steam matchmaker. Only what
// the mod touches, each doing its plain work; no level, art or sound.
using System;
using System.Collections.Generic;
using System.Linq;
using GameEvent;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class GamePlayer
{
    public int networkNumber;
    public string playerName;
    public bool IsLocalPlayer;
}

public class LobbyPlayer
{
    public int networkNumber;
    public string playerName;
    public bool IsLocalPlayer;
}

public class LocalPlayer
{
    public Controller UseController;
}

public interface InputReceiver
{
    void ReceiveEvent(InputEvent e);
}

public class InputEvent
{
    public enum InputKey { Up, Down, Left, Right, Jump, Mouse1 }
    public InputKey Key;
    public float Valuef;
    public bool Valueb;
    public bool Changed;
}

/// <summary>A keyboard with its mouse, or a pad; passes its input to the receivers that listen.</summary>
public class Controller : MonoBehaviour
{
    public enum ControllerType { Keyboard, Gamepad }

    internal ControllerType type;
    private readonly List<InputReceiver> receivers = new List<InputReceiver>();
    private bool mouseHeld, jumpHeld;

    public ControllerType GetControllerType() { return type; }
    public void AddReceiver(InputReceiver r) { if (!receivers.Contains(r)) receivers.Add(r); }
    public void RemoveReceiver(InputReceiver r) { receivers.Remove(r); }

    private void Send(InputEvent.InputKey key, float value, bool changed)
    {
        foreach (InputReceiver r in receivers.ToArray())
            r.ReceiveEvent(new InputEvent { Key = key, Valuef = value, Valueb = value > 0.5f, Changed = changed });
    }

    /// <summary>A stick direction on the pad, 0 to 1.</summary>
    public void SetAxis(InputEvent.InputKey key, float value) { Send(key, value, true); }

    /// <summary>The pad's jump button, let go again in the next frame.</summary>
    public void PressJump() { jumpHeld = true; Send(InputEvent.InputKey.Jump, 1f, true); }

    private void Update()
    {
        if (jumpHeld) { jumpHeld = false; Send(InputEvent.InputKey.Jump, 0f, true); }
        if (type != ControllerType.Keyboard) return;
        bool mouse = Input.GetKey(KeyCode.Mouse0);
        if (mouse != mouseHeld) { mouseHeld = mouse; Send(InputEvent.InputKey.Mouse1, mouse ? 1f : 0f, true); }
    }
}

public class CharacterCollider : MonoBehaviour
{
    public bool Hazard;
    public Vector2 HazardPoint;
}

public class Character : NetworkBehaviour
{
    public enum Animals { CHICKEN, HORSE, SHEEP, RACCOON, MONKEY, ELEPHANT }

    public static readonly List<Character> AllCharacters = new List<Character>();

    private const float Gravity = 45f;
    private const float HalfWidth = 0.4f;

    public int networkNumber;
    public int localNumber;
    public bool isReplay;
    public bool isExtraCorpse;
    public GamePlayer AssociatedGamePlayer;
    public LobbyPlayer AssociatedLobbyPlayer;
    public LocalPlayer LocalPlayer;
    public Animals CharacterSprite;
    public CharacterCollider LowerBodyCollider;
    public CharacterCollider UpperBodyCollider;
    public int CoinsCollected;

    public bool Enabled = true;
    public bool Dead { get; private set; }
    public bool Dying { get; private set; }
    public bool Success { get; private set; }
    public bool Frozen;
    public bool OnGround { get; private set; }
    public bool Invincible { get { return Time.time < invincibleUntil; } }
    public float FlipSpriteX { get { return facing; } }

    // Input, as the character's own controller leaves it.
    public float left, right, up, down;
    public bool jump, jumpDown, rotateRight, rotateLeft, rotateRightDown, rotateLeftDown;

    public float RunSpeed = 9f;
    public float RunAccel = 60f;
    public float FallTerminalVelocity = 20f;
    public float SlideTerminalVelocity = 4f;
    public float SlowSlideTerminalVelocity = 2f;
    public float groundFrictionModifier;
    public float wallFrictionModifier;
    public Vector2 VMax = new Vector2(25f, 30f);

    private Rigidbody2D chrRigidBody;
    private int facing = 1;
    private Animator animator;
    private float invincibleUntil, lockedUntil, impulseUntil;
    private int airJumps;
    private bool lastJump, lastRotateRight, lastRotateLeft;

    private void Awake() { AllCharacters.Add(this); }

    private void OnDestroy() { AllCharacters.Remove(this); }

    internal static Character Spawn(int number, Animals animal)
    {
        GameObject go = new GameObject("Character " + number);
        Character c = go.AddComponent<Character>();
        c.networkNumber = number;
        c.CharacterSprite = animal;
        CharacterSpriteLibrary look = CharacterSpriteManager.GetInstance().GetCharacterSprites(animal);
        c.chrRigidBody = go.AddComponent<Rigidbody2D>();
        go.AddComponent<SpriteRenderer>().sprite = look.OKCursor;
        c.animator = go.AddComponent<Animator>();
        c.animator.runtimeAnimatorController = look.CharacterSpriteOverride;
        c.LowerBodyCollider = c.BodyPart("Lower body", 0.45f);
        c.UpperBodyCollider = c.BodyPart("Upper body", 1.35f);
        return c;
    }

    private CharacterCollider BodyPart(string part, float height)
    {
        GameObject go = new GameObject(part);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, height, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(HalfWidth * 2f, 0.9f);
        return go.AddComponent<CharacterCollider>();
    }

    internal Bounds BodyBounds
    {
        get
        {
            Bounds a = LowerBodyCollider.GetComponent<Collider2D>().bounds, b = UpperBodyCollider.GetComponent<Collider2D>().bounds;
            Vector3 min = new Vector3(Math.Min(a.min.x, b.min.x), Math.Min(a.min.y, b.min.y), 0f);
            Vector3 max = new Vector3(Math.Max(a.max.x, b.max.x), Math.Max(a.max.y, b.max.y), 0f);
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    private void Update()
    {
        jumpDown = jump && !lastJump;
        rotateRightDown = rotateRight && !lastRotateRight;
        rotateLeftDown = rotateLeft && !lastRotateLeft;
        lastJump = jump; lastRotateRight = rotateRight; lastRotateLeft = rotateLeft;
        fullUpdate();
    }

    // Solid pieces of the level, not characters or triggers.
    private static bool Solid(Collider2D col)
    {
        return col.enabled && !col.isTrigger && col.GetComponentInParent<Character>() == null;
    }

    // The side (-1 or 1) of a wall right beside the body, or 0, and the wall's collider.
    private int WallSide(out Collider2D wall)
    {
        Bounds b = BodyBounds;
        foreach (int side in new[] { -1, 1 })
            foreach (RaycastHit2D hit in Physics2D.RaycastAll(new Vector2(b.center.x, b.center.y), new Vector2(side, 0f), b.size.x / 2f + 0.05f))
                if (Solid(hit.collider)) { wall = hit.collider; return side; }
        wall = null;
        return 0;
    }

    // The friction modifier of a piece's surface; the floor and plain pieces have none.
    private static float Friction(Collider2D col)
    {
        Placeable piece = col == null ? null : col.GetComponentInParent<Placeable>();
        return piece == null ? 0f : piece.Friction;
    }

    private void fullUpdate()
    {
        Modifiers mods = Modifiers.GetInstance();
        float dt = Time.deltaTime;
        Vector2 v = chrRigidBody.velocity;
        if (Dead || Success || !Enabled || Frozen)
        {
            chrRigidBody.velocity = Vector2.zero;
            return;
        }
        bool locked = Time.time < lockedUntil;
        float dir = locked ? 0f : right - left;
        if (Math.Abs(dir) > 0.2f) facing = dir > 0f ? 1 : -1;
        if (Time.time >= impulseUntil)
        {
            // Ice (below 0) takes grip away, so the body gets up to speed and stops more slowly;
            // honey (above 0) holds it back to a lower top speed.
            float friction = OnGround ? groundFrictionModifier : 0f;
            float accel = RunAccel * Math.Max(0f, 1f + Math.Min(friction, 0f));
            v.x = Mathf.MoveTowards(v.x, dir * RunSpeed / (1f + Math.Max(friction, 0f)), accel * dt);
        }
        v.y -= Gravity * dt;
        int wall = OnGround || mods.WallJumpsDisabled ? 0 : WallSide(out _);
        // On a wall of ice the body slides down faster, on honey slower.
        if (wall != 0 && v.y < 0f && (locked || down < 0.5f))
            v.y = Math.Max(v.y, -(dir * wall > 0.2f ? SlowSlideTerminalVelocity : SlideTerminalVelocity) / (1f + wallFrictionModifier));
        v.y = Math.Max(v.y, -FallTerminalVelocity);
        if (jumpDown && !locked)
        {
            if (OnGround) { v.y = mods.JumpSpeed; airJumps = 0; }
            else if (wall != 0) { v.y = mods.JumpSpeed; v.x = -wall * RunSpeed; impulseUntil = Time.time + 0.15f; }
            else if (airJumps < mods.MaxAirJumps) { v.y = mods.JumpSpeed; airJumps++; }
        }
        v.x = Mathf.Clamp(v.x, -VMax.x, VMax.x);
        v.y = Math.Min(v.y, VMax.y);
        chrRigidBody.velocity = v;
    }

    // After the physics step: the floor at y = 0 and the solid pieces stop the body, and the
    // surfaces it stands on and slides on set its friction for the next update.
    private void LateUpdate()
    {
        Vector2 v = chrRigidBody.velocity;
        bool ground = false;
        float friction = 0f;
        foreach (Collider2D col in Resources.FindObjectsOfTypeAll<Collider2D>())
        {
            if (!Solid(col)) continue;
            Bounds me = BodyBounds, it = col.bounds;
            float dx = Math.Min(me.max.x - it.min.x, it.max.x - me.min.x);
            float dy = Math.Min(me.max.y - it.min.y, it.max.y - me.min.y);
            if (dx <= 0f || dy <= 0f) continue;
            Vector3 p = transform.position;
            if (dy < dx)
            {
                bool above = me.center.y > it.center.y;
                transform.position = new Vector3(p.x, p.y + (above ? dy : -dy), p.z);
                if (above) { ground = true; friction = Friction(col); v.y = Math.Max(v.y, 0f); } else v.y = Math.Min(v.y, 0f);
            }
            else
            {
                bool rightOf = me.center.x > it.center.x;
                transform.position = new Vector3(p.x + (rightOf ? dx : -dx), p.y, p.z);
                v.x = 0f;
            }
        }
        if (transform.position.y <= 0f)
        {
            transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
            v.y = Math.Max(v.y, 0f);
            ground = true;
        }
        OnGround = ground && v.y <= 0.01f;
        if (OnGround) airJumps = 0;
        groundFrictionModifier = OnGround ? friction : 0f;
        Collider2D wall;
        WallSide(out wall);
        wallFrictionModifier = Friction(wall);
        chrRigidBody.velocity = v;
    }

    public void AddImpulse(Vector2 impulse, float lockTime, bool resetVelocity)
    {
        chrRigidBody.velocity = (resetVelocity ? Vector2.zero : chrRigidBody.velocity) + impulse;
        impulseUntil = Time.time + lockTime;
    }

    public void PositionCharacter(Vector3 position) { transform.position = position; }

    public void ClearVelocity() { chrRigidBody.velocity = Vector2.zero; }

    public void LockInputTemporarily(float seconds) { lockedUntil = Time.time + seconds; }

    public void StartInvincibleTimer(float seconds) { invincibleUntil = Time.time + seconds; }

    /// <summary>Kills unless already out of the round or invincible; a forced kill always goes through.</summary>
    public void KillCharacter(string cause, bool playEffect, int causedByPlayerNumber, bool force)
    {
        if (!force && (Dead || Success || Invincible)) return;
        setupDeath(cause, causedByPlayerNumber);
    }

    // The killer, if another player, gets a DEATH point.
    private void setupDeath(string cause, int causedByPlayerNumber)
    {
        Dead = true;
        chrRigidBody.velocity = Vector2.zero;
        Console.WriteLine("[Game] Player " + networkNumber + " died: " + cause + (causedByPlayerNumber > 0 ? " (player " + causedByPlayerNumber + ")" : ""));
        if (causedByPlayerNumber > 0 && causedByPlayerNumber != networkNumber && ScoreKeeper.Instance != null)
            ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.DEATH, causedByPlayerNumber), false);
    }

    /// <summary>Reaching the goal: the first to finish also gets the TIMER point.</summary>
    public void ReachGoal()
    {
        if (Dead || Success) return;
        bool first = !AllCharacters.Any(c => c != this && c.Success);
        Success = true;
        chrRigidBody.velocity = Vector2.zero;
        Console.WriteLine("[Game] Player " + networkNumber + " reached the goal" + (first ? " first" : ""));
        if (ScoreKeeper.Instance == null) return;
        if (first) ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.TIMER, networkNumber), false);
        ScoreKeeper.Instance.AwardPoint(new PointBlock(PointBlock.pointBlockType.GOAL, networkNumber), false);
    }

    internal void Revive() { Dead = false; Dying = false; Success = false; }

    public void CallCmdDroppedCoin(NetworkInstanceId netId, Vector3 position, bool silent)
    {
        foreach (Coin coin in Coin.AllCoins.ToArray())
            if (coin.NetSurrogate != null && coin.NetSurrogate.netId.Value == netId.Value) coin.Drop(position);
    }
}

public class GameControl : MonoBehaviour
{
    public enum GamePhase { STARTUP, PICK, PLACE, PLAY, RESULTS }

    public GamePhase Phase { get; private set; }

    /// <summary>A new round revives everyone at PICK; RESULTS adds the round's points to the totals.</summary>
    public void SetPhase(GamePhase phase)
    {
        Phase = phase;
        Console.WriteLine("[Game] Phase " + phase);
        if (phase == GamePhase.PICK)
            foreach (Character c in Character.AllCharacters) c.Revive();
        if (phase == GamePhase.RESULTS && ScoreKeeper.Instance != null) ScoreKeeper.Instance.TallyRound();
    }
}

public class VersusControl : GameControl
{
    private void Update()
    {
        if (Phase == GamePhase.STARTUP) ToPlaceMode();
    }

    // Leaves the start: the first round begins with picking the pieces.
    public void ToPlaceMode()
    {
        SetPhase(GamePhase.PICK);
    }
}

public class Placeable : MonoBehaviour
{
    public static readonly List<Placeable> AllPlaceables = new List<Placeable>();
    private static int nextId;

    public int ID;
    public bool Placed;
    public int placedByPlayerNumber;
    public bool MarkedForDestruction;
    public bool inDestructible;
    // What the piece's surface does to the friction of a character on it.
    public enum Surface { Plain, Ice, Honey }
    public Surface surface;

    internal float Friction { get { return surface == Surface.Ice ? -0.75f : surface == Surface.Honey ? 1f : 0f; } }

    protected virtual void Awake()
    {
        ID = ++nextId;
        AllPlaceables.Add(this);
    }

    protected virtual void OnDestroy() { AllPlaceables.Remove(this); }

    public void Place(int playerNumber, bool sendEvent, bool force)
    {
        Placed = true;
        placedByPlayerNumber = playerNumber;
    }

    public void DestroySelfIn(bool sendEvent, bool force, float delay)
    {
        MarkedForDestruction = true;
        Destroy(gameObject, delay);
    }

    /// <summary>A piece with a solid box and a sprite; owner 0 is the level's own block.</summary>
    public static T Create<T>(string name, Vector2 position, Vector2 size, bool solid) where T : Placeable
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = !solid;
        go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
        return go.AddComponent<T>();
    }
}

public class Coin : Placeable
{
    public static readonly List<Coin> AllCoins = new List<Coin>();

    private Character carrier;
    // Who dropped the coin can't take it again for a second.
    private Character dropper;
    private float dropperWaits;
    public Character Carrier { get { return carrier; } }
    public NetworkIdentity NetSurrogate;

    protected override void Awake()
    {
        base.Awake();
        AllCoins.Add(this);
        NetSurrogate = gameObject.AddComponent<NetworkIdentity>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        AllCoins.Remove(this);
    }

    // Touching a coin picks it up, if nobody carries it.
    private void OnTriggerEnter2D(Collider2D c)
    {
        Character by = c.GetComponentInParent<Character>();
        if (by == null || carrier != null || by.Dead || by.Success || (by == dropper && Time.time < dropperWaits)) return;
        carrier = by;
        by.CoinsCollected++;
    }

    internal void Drop(Vector3 position)
    {
        dropper = carrier;
        dropperWaits = Time.time + 1f;
        carrier = null;
        transform.position = position;
    }

    private void LateUpdate()
    {
        if (carrier != null) transform.position = carrier.transform.position + new Vector3(0f, 2.2f, 0f);
    }
}

public class PartyBox : MonoBehaviour
{
    private static readonly string[] Kinds = { "Wood Block", "Punching Block", "Crossbow", "Hockey Shooter", "Punching Plant", "Coin", "Bomb", "Honey", "Ice" };
    public readonly List<string> Pieces = new List<string>();

    public void ChoosePieces(int amount)
    {
        Pieces.Clear();
        for (int i = 0; i < amount; i++) Pieces.Add(Kinds[UnityEngine.Random.Range(0, Kinds.Length)]);
    }
}

/// <summary>A shot from a piece, flying at the modifiers' projectile speed and killing what it touches.</summary>
public class Projectile : MonoBehaviour
{
    public Placeable LaunchedFrom;
    private Vector3 direction;
    public float Speed { get; private set; }
    private float travelled;

    public void Launch(Vector3 direction)
    {
        this.direction = direction;
        Speed = Modifiers.GetInstance().ProjectileSpeed;
    }

    private void FixedUpdate()
    {
        float step = Speed * Time.deltaTime;
        transform.position = transform.position + direction * step;
        travelled += step;
        foreach (Character c in Character.AllCharacters.ToArray())
        {
            Bounds b = c.BodyBounds;
            Vector3 p = transform.position;
            if (c.Dead || p.x < b.min.x || p.x > b.max.x || p.y < b.min.y || p.y > b.max.y) continue;
            c.KillCharacter("Arrow", true, LaunchedFrom != null ? LaunchedFrom.placedByPlayerNumber : 0, false);
            Destroy(gameObject);
            return;
        }
        if (travelled > 40f) Destroy(gameObject);
    }
}

public class PunchingBlockHazard : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D other)
    {
        Character c = other.GetComponentInParent<Character>();
        Placeable piece = GetComponentInParent<Placeable>();
        if (c != null) c.KillCharacter("Punching Block", true, piece != null ? piece.placedByPlayerNumber : 0, false);
    }
}

/// <summary>Punches whoever stands within its reach, once a second.</summary>
public class PunchingPlant : MonoBehaviour
{
    private const float Reach = 1.6f;
    private float ready;

    private IEnumerable<Character> InReach()
    {
        return Character.AllCharacters.Where(c => !c.Dead && Math.Abs(c.transform.position.x - transform.position.x) <= Reach
            && Math.Abs(c.transform.position.y - transform.position.y) < 1.5f).ToList();
    }

    private void Update()
    {
        if (Time.time >= ready && InReach().Any()) punch();
    }

    private void punch()
    {
        ready = Time.time + 1f;
        Placeable piece = GetComponentInParent<Placeable>();
        foreach (Character c in InReach())
            c.KillCharacter("Punching Plant", true, piece != null ? piece.placedByPlayerNumber : 0, false);
    }
}

/// <summary>Shoots a puck along its aim every two seconds; the first character on the line dies.</summary>
public class HockeyShooter : MonoBehaviour
{
    public Vector3 Aim = Vector3.left;
    private float ready;

    private void Update()
    {
        if (Time.time < ready) return;
        ready = Time.time + 2f;
        ThrowPuck(Aim);
    }

    public void ThrowPuck(Vector3 rayDir)
    {
        Placeable piece = GetComponentInParent<Placeable>();
        Vector2 from = transform.position + new Vector3(0f, 0.9f, 0f);
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(from, rayDir, 20f))
        {
            if (hit.collider.GetComponentInParent<HockeyShooter>() == this) continue;
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c == null) { if (!hit.collider.isTrigger) return; continue; }
            if (c.Dead) continue;
            c.KillCharacter("Hockey Puck", true, piece != null ? piece.placedByPlayerNumber : 0, false);
            return;
        }
    }
}

public class PointBlock
{
    public enum pointBlockType { GOAL, TIMER, DEATH, PLAYERTRAP, TOTAL_TAG, Death_by_Cheating }

    public pointBlockType type;
    public int playerNumber;

    public PointBlock(pointBlockType type, int playerNumber)
    {
        this.type = type;
        this.playerNumber = playerNumber;
    }
}

public class GameSettings
{
    private static GameSettings instance;

    public static GameSettings GetInstance() { return instance ?? (instance = new GameSettings()); }

    public int PointTypeValue(PointBlock.pointBlockType type)
    {
        return type == PointBlock.pointBlockType.GOAL ? 2 : 1;
    }
}

/// <summary>Keeps the points of a match: a round's points are added to the totals at RESULTS.</summary>
public class ScoreKeeper : MonoBehaviour
{
    public static ScoreKeeper Instance;

    private readonly Dictionary<int, int> totals = new Dictionary<int, int>();
    public readonly List<PointBlock> RoundPoints = new List<PointBlock>();

    private void Awake() { Instance = this; }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    public bool AwardPoint(PointBlock pointBlock, bool silent)
    {
        addPointBlock(pointBlock);
        return true;
    }

    private void addPointBlock(PointBlock pointBlock)
    {
        RoundPoints.Add(pointBlock);
        Console.WriteLine("[Game] Point " + pointBlock.type + " for player " + pointBlock.playerNumber);
    }

    public int GetPlayerTotal(GamePlayer player)
    {
        int total;
        return totals.TryGetValue(player.networkNumber, out total) ? total : 0;
    }

    public void AddPointsDirectly(GamePlayer player, int points)
    {
        totals[player.networkNumber] = GetPlayerTotal(player) + points;
    }

    internal void TallyRound()
    {
        foreach (PointBlock p in RoundPoints)
            totals[p.playerNumber] = (totals.ContainsKey(p.playerNumber) ? totals[p.playerNumber] : 0)
                + GameSettings.GetInstance().PointTypeValue(p.type);
        RoundPoints.Clear();
    }
}

public class Modifiers
{
    private static Modifiers instance;

    public static Modifiers GetInstance() { return instance ?? (instance = new Modifiers()); }

    private float jumpSpeed = 16f, gameSpeed = 1f, projectileSpeed = 12f, characterScale = 1f;
    private int maxAirJumps = 0;
    private bool wallJumpsDisabled = false;

    public float JumpSpeed { get { return jumpSpeed; } }
    public int MaxAirJumps { get { return maxAirJumps; } }
    public float GameSpeed { get { return gameSpeed; } }
    public bool WallJumpsDisabled { get { return wallJumpsDisabled; } }
    public float ProjectileSpeed { get { return projectileSpeed; } }
    public float CharacterScale { get { return characterScale; } }
}

public class CharacterSpriteLibrary
{
    public RuntimeAnimatorController CharacterSpriteOverride;
    public Sprite OKCursor;
}

public class CharacterSpriteManager
{
    private static CharacterSpriteManager instance;
    private readonly Dictionary<Character.Animals, CharacterSpriteLibrary> libraries = new Dictionary<Character.Animals, CharacterSpriteLibrary>();

    public static CharacterSpriteManager GetInstance() { return instance ?? (instance = new CharacterSpriteManager()); }

    public CharacterSpriteLibrary GetCharacterSprites(Character.Animals animal)
    {
        CharacterSpriteLibrary lib;
        if (!libraries.TryGetValue(animal, out lib))
        {
            lib = new CharacterSpriteLibrary
            {
                CharacterSpriteOverride = new RuntimeAnimatorController { name = animal.ToString() },
                OKCursor = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f),
            };
            libraries[animal] = lib;
        }
        return lib;
    }
}

public class SteamLobbyData
{
    public CSteamID LobbyID;
    public bool IsValid() { return LobbyID.IsValid(); }
}

public class SteamMatchmaker : MonoBehaviour
{
    public SteamLobbyData SteamLobby;

    internal void Enter(CSteamID lobby)
    {
        SteamMatchmaking.JoinLobby(lobby);
        SteamLobby = new SteamLobbyData { LobbyID = lobby };
    }

    private void OnDestroy()
    {
        if (SteamLobby != null) SteamMatchmaking.LeaveLobby(SteamLobby.LobbyID);
    }
}

/// <summary>The lobby scene: players, the match, hosting and joining. Offline it is the host with no clients.</summary>
public class LobbyManager : MonoBehaviour
{
    public static LobbyManager instance;

    public GameControl CurrentGameController { get; private set; }
    public bool IsHost { get; private set; } = true;
    public NetworkClient client { get; private set; }

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<SteamMatchmaker>();
        gameObject.AddComponent<PartyBox>();
        // The game's menus, with the fonts they use.
        Font main = new Font("Rounded-Bold", true), plain = new Font("LiberationSans", true), digits = new Font("ScoreDigits", false);
        foreach (Font f in new[] { main, main, main, plain, digits })
            new GameObject("Menu text").AddComponent<Text>().font = f;
    }

    public int CountClients()
    {
        return NetworkServer.connections.Count(c => c != null && c.hostId != -1);
    }

    public void StartHost(int port)
    {
        NetworkServer.Listen(port);
        client = NetworkClient.ConnectLocalServer();
        IsHost = true;
        GetComponent<SteamMatchmaker>().Enter(new CSteamID((ulong)port));
    }

    public void StartClient(int port)
    {
        client = new NetworkClient();
        client.Connect("127.0.0.1", port);
        IsHost = false;
        GetComponent<SteamMatchmaker>().Enter(new CSteamID((ulong)port));
    }

    public Character AddPlayer(int number, bool local, bool keyboard, Character.Animals animal, string playerName)
    {
        Character c = Character.Spawn(number, animal);
        c.hasAuthority = local;
        c.AssociatedLobbyPlayer = new LobbyPlayer { networkNumber = number, playerName = playerName, IsLocalPlayer = local };
        if (local)
        {
            Controller pad = gameObject.AddComponent<Controller>();
            pad.type = keyboard ? Controller.ControllerType.Keyboard : Controller.ControllerType.Gamepad;
            c.LocalPlayer = new LocalPlayer { UseController = pad };
            c.localNumber = Character.AllCharacters.Count(o => o.LocalPlayer != null);
        }
        if (CurrentGameController != null) JoinMatch(c);
        return c;
    }

    private static void JoinMatch(Character c)
    {
        LobbyPlayer lp = c.AssociatedLobbyPlayer;
        c.AssociatedGamePlayer = new GamePlayer { networkNumber = lp.networkNumber, playerName = lp.playerName, IsLocalPlayer = lp.IsLocalPlayer };
    }

    /// <summary>A party match: a game player for everyone, the score keeper and the match control at STARTUP.</summary>
    public void StartMatch()
    {
        if (CurrentGameController != null) return;
        GameObject match = new GameObject("Match");
        match.AddComponent<ScoreKeeper>();
        CurrentGameController = match.AddComponent<VersusControl>();
        foreach (Character c in Character.AllCharacters) { JoinMatch(c); c.Revive(); }
    }

    public void ReturnToLobby()
    {
        if (CurrentGameController == null) return;
        Destroy(CurrentGameController.gameObject);
        CurrentGameController = null;
        foreach (Character c in Character.AllCharacters) { c.AssociatedGamePlayer = null; c.Revive(); }
    }
}

namespace GameEvent
{
    public abstract class GameEventBase { }

    public class DestroyPieceEvent : GameEventBase
    {
        public Placeable Piece;
        public int PlayerNumber;

        public DestroyPieceEvent(Placeable piece, int playerNumber)
        {
            Piece = piece;
            PlayerNumber = playerNumber;
        }

        public override string ToString() { return "piece '" + Piece.name + "' destroyed by player " + PlayerNumber; }
    }

    public static class GameEventManager
    {
        public static void SendEvent(GameEventBase e)
        {
            Console.WriteLine("[Game] Event: " + e);
        }
    }
}
