/*
 * Joins a LobbyManager as a client to a local UNET server and sets player 2's class. It then feeds
 * assign messages straight into ClassNet's private static handler by reflection and checks which
 * classes and confirmations they change.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace UCHClasses.Tests
{
    /// <summary>
    /// The plug-in's ClassNet as a client joined to a bare UNET server on loopback; the test hands
    /// it the host's broadcast messages itself, through ClassNet's own handlers.
    /// </summary>
    [Collection("Online")]
    public class NetRuleTests
    {
        private static void Receive(string name, ClassMsg msg)
        {
            // The message is serialized into a writer, and those bytes become the reader of a new
            // NetworkMessage. If no private static method has that name, GetMethod returns null
            // and the call throws.
            NetworkWriter w = new NetworkWriter();
            msg.Serialize(w);
            typeof(ClassNet).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new NetworkMessage { msgType = 20202, reader = new NetworkReader(w.ToArray()) } });
        }

        [Fact]
        public void HostBroadcast_NeverOverwritesTheClientsOwnPlayers_NorClearsAConfirmation()
        {
            // A new path per run under the temp folder keeps runs from sharing one config file.
            ConfigFile config = new ConfigFile(Path.Combine(Path.GetTempPath(), "uch-rules-" + System.Guid.NewGuid().ToString("N") + ".cfg"), new BepInPlugin("test", "test", "0"));
            Plugin.Log = new ManualLogSource("test");
            Plugin.ModEnabled = config.Bind("General", "Enabled", true, "");
            Plugin.VerboseLog = config.Bind("Debug", "VerboseLog", false, "");

            int port = World.FreePort();
            NetworkServer.Listen(port);
            LobbyManager lobby = new GameObject("Lobby").AddComponent<LobbyManager>();
            lobby.StartClient(port);
            lobby.AddPlayer(1, false, false, Character.Animals.CHICKEN, "Host");
            lobby.AddPlayer(2, true, true, Character.Animals.HORSE, "Client");
            Classes.State(2).Class = ClassId.Glider;

            // Player 2 must keep Glider despite the Tank message. Player 1 must end as Cat and
            // still be confirmed after the last message, which carries Target 0.
            Receive("OnAssign", new ClassMsg { Source = 2, Kind = (int)ClassId.Tank, Target = 0 });
            Receive("OnAssign", new ClassMsg { Source = 1, Kind = (int)ClassId.Tank, Target = 1 });
            Receive("OnAssign", new ClassMsg { Source = 1, Kind = (int)ClassId.Cat, Target = 0 });
            Assert.Equal(ClassId.Glider, Classes.State(2).Class);
            Assert.Equal(ClassId.Cat, Classes.State(1).Class);
            Assert.True(Classes.State(1).Confirmed);
            // Unity only destroys the object at the end of a frame, so a frame is stepped
            // afterwards.
            Object.Destroy(lobby.gameObject);
            Engine.Frame();
        }

    }
}
