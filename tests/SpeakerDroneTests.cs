// The speaker's drone jobs (003_sPEAKerScripts): float and search, pairing and following, who may
// land it, recall, the behaviour modes, the dance and the lasers; run through the host in a hosted
// room with a second player, Bob, joined (his own client's input runs as `as Bob ...`).
using System;
using System.Linq;
using System.Reflection;
using Host;
using Photon.Pun;
using sPEAKer.Scripts;
using UnityEngine;
using Xunit;

using static SpeakerHost;

/// <summary>
/// xUnit makes a new instance for every test, so the fields below are always set fresh by Room.
/// </summary>
public class SpeakerDroneTests
{
    /// <summary>
    /// Set by Room: the host, the Airport speaker and its drone, the local character, and Bob's.
    /// </summary>
    private GameHost host;
    private Controller speaker;
    private DroneBehaviour drone;
    private Character me, bob;

    /// <summary>A hosted room at the Airport with its speaker on the ground, Bob joined beside it; the host
    /// stands by it too (near) or far off.</summary>
    private void Room(bool hostNear)
    {
        host = Start(room: true);
        speaker = AtAirport(host);
        drone = speaker.droneBehaviour;
        host.Execute("join Bob");
        me = Character.localCharacter;
        // Bob is found by name after the join command.
        bob = Character.AllCharacters.Single(c => c.characterName == "Bob");
        host.Execute("warp -6 1 84 Bob");                        // 3.4 m from the speaker
        host.Execute(hostNear ? "warp -7 1 86" : "warp 0 0 40"); // 1.4 m from it, or far off
    }

    private void FloatAndPair()
    {
        // P floats the drone; the tests take 2 s as enough time for it to pair.
        host.Execute("key P");
        host.Execute("wait 2");
    }

    /// <summary>
    /// Distance from the speaker to the point HoverHeight above a character's centre. Tests read
    /// 1.5 to 2.5 as circling that player and under 1 as holding above them.
    /// </summary>
    private float OrbitDistance(Character c) => Vector3.Distance(speaker.transform.position, c.Center + Vector3.up * DroneBehaviour.HoverHeight);
    private bool Logged(string text) => host.Logged(text);

    [Fact]
    public void DroneToggle_Floats_SearchesWithItsIndicator_PairsTheNearestPlayerForAll_AndOrbitsThem()
    {
        Room(hostNear: false);
        host.Execute("warp -6 1 93");                              // in range too (5.8 m), but Bob is nearer
        host.Execute("key P");
        // Floating makes the rigidbody kinematic with gravity off; landing reverses both.
        Assert.True(drone.IsFloating && drone.DroneRigidbody.isKinematic && !drone.DroneRigidbody.useGravity);
        Assert.True(Logged("Playing sound effect: connecting"));   // the pairing sound
        Assert.True(Logged("Search radius indicator created"));
        Assert.True(speaker.transform.Find("SearchRadiusIndicator").gameObject.activeSelf);
        // There is no target yet, because pairing happens at the end of the search.
        Assert.Null(drone.FollowTarget);

        host.Execute("wait 2");
        Assert.True(Logged("Pairing with Bob at"));
        // The pairing goes out as an RPC carrying Bob's view id, so every client takes the same
        // target.
        Assert.True(Logged($"Received Float Mode Toggle RPC: Floating=True, Target={bob.photonView.ViewID}"));
        Assert.True(Logged("Playing sound effect: connected"));    // the paired sound
        Assert.Same(bob, drone.FollowTarget);
        // The search indicator hides once the drone is paired.
        Assert.False(speaker.transform.Find("SearchRadiusIndicator").gameObject.activeSelf);
        host.Execute("wait 2");
        Assert.InRange(OrbitDistance(bob), 1.5f, 2.5f);            // circling above Bob
        Vector3 before = speaker.transform.position;
        host.Execute("wait 1");
        // Moving more than 0.5 m in one second shows it keeps circling.
        Assert.True(Vector3.Distance(before, speaker.transform.position) > 0.5f);
    }

    [Fact]
    public void DroneToggle_NobodyInRange_KeepsSearchingWithoutPairing()
    {
        Room(hostNear: false);
        // Bob is moved far off and the host is already far, so nobody is in range.
        host.Execute("warp 0 0 0 Bob");
        host.Execute("key P");
        host.Execute("wait 3");
        Assert.True(drone.IsFloating);
        Assert.Null(drone.FollowTarget);
        Assert.False(Logged("Pairing with"));
    }

    [Fact]
    public void DroneToggle_AgainFromTheFollowedPlayer_LandsIt_WhileAnotherPlayerCannot()
    {
        Room(hostNear: false);
        FloatAndPair();
        Assert.Same(bob, drone.FollowTarget);

        host.Execute("key P");                                     // the host is not followed
        Assert.True(Logged("Request to disable float mode denied"));
        Assert.True(drone.IsFloating);

        host.Execute("as Bob key P");                              // Bob's client: he is followed
        Assert.False(drone.IsFloating);
        Assert.Null(drone.FollowTarget);
        Assert.True(drone.DroneRigidbody.useGravity && !drone.DroneRigidbody.isKinematic);
        // The landed log is checked 0.1 s later, not at once.
        host.Execute("wait 0.1");
        Assert.True(Logged("[DroneBehaviour] Drone landed."));
    }

    [Fact]
    public void CtrlP_RecallsItToTheLocalCharacter_ItFliesThereAndFollows()
    {
        Room(hostNear: false);
        FloatAndPair();
        // Sound logs are counted before the recall to show it adds none.
        int sounds = host.Log.Count(l => l.Contains("Playing sound effect"));
        host.Execute("key P ctrl");
        Assert.True(drone.IsBeingRecalled);
        Assert.Same(me, drone.FollowTarget);
        Assert.Equal(sounds, host.Log.Count(l => l.Contains("Playing sound effect")));  // a recall is silent
        host.Execute("wait 0.5");
        float halfway = Vector3.Distance(speaker.transform.position, me.Center);
        Assert.InRange(halfway, 35f, 45f);                         // 12 m/s towards the host, 46 m away
        host.Execute("wait 5");
        // The recall finishes within 5.5 s, after which the drone follows the host.
        Assert.False(drone.IsBeingRecalled);
        Assert.True(Logged("Recall complete, following Host."));
        Assert.InRange(OrbitDistance(me), 1.5f, 2.5f);
    }

    [Fact]
    public void CtrlP_InHovering_EndsAtTheRecallingPlayer_AndHoldsThere()
    {
        Room(hostNear: false);
        FloatAndPair();
        // Two presses from Bob go from Orbiting to Manual to Hovering.
        foreach (int _ in new[] { 0, 1 }) host.Execute("as Bob key P RightAlt RightShift");
        Assert.Equal(DroneBehaviourMode.Hovering, drone.CurrentBehaviourMode);
        host.Execute("key P ctrl");
        host.Execute("wait 6");
        Assert.True(Logged("Recall complete, following Host."));
        Assert.InRange(OrbitDistance(me), 0f, 1f);                // not back where Hovering began
    }

    [Fact]
    public void Manual_SearchesForNobody_SoTheDriversPLandsIt()
    {
        Room(hostNear: false);                                    // Bob in range, the host far off
        // While landed, this combination floats the drone and then switches to Manual. Manual
        // never searches, so Bob is not paired and the indicator stays off.
        host.Execute("key P RightAlt RightShift");
        host.Execute("wait 2");
        Assert.Equal(DroneBehaviourMode.Manual, drone.CurrentBehaviourMode);
        Assert.False(Logged("Pairing with"));
        Assert.False(speaker.transform.Find("SearchRadiusIndicator").gameObject.activeSelf);
        // The host made it Manual, so the host's P lands it.
        host.Execute("key P");
        Assert.False(drone.IsFloating);
    }

    [Fact]
    public void RightAltRightShiftP_WhileFloating_CyclesOrbitingManualHovering_EachAnnouncedToAll()
    {
        Room(hostNear: true);
        FloatAndPair();
        // Each press advances one mode; n is the mode number in the RPC: Manual 1, Hovering 2,
        // Orbiting 0.
        foreach (var (mode, n) in new[] { (DroneBehaviourMode.Manual, 1), (DroneBehaviourMode.Hovering, 2), (DroneBehaviourMode.Orbiting, 0) })
        {
            host.Execute("key P RightAlt RightShift");
            Assert.Equal(mode, drone.CurrentBehaviourMode);
            Assert.True(Logged($"Received Drone Mode RPC: Mode={n}, Driver={me.photonView.ViewID}"));
            Assert.Equal("Drone Mode: " + mode, Hud("Toast"));
        }
        Assert.True(drone.IsFloating);
    }

    [Fact]
    public void RightAltRightShiftP_WhileLanded_FloatsThenManualAFrameLater_AndPInManualLandsIt()
    {
        Room(hostNear: true);
        host.Execute("key P RightAlt RightShift");
        Assert.True(drone.IsFloating);
        // It is still Orbiting just after the press; Manual follows one 0.02 s frame later.
        Assert.Equal(DroneBehaviourMode.Orbiting, drone.CurrentBehaviourMode);
        host.Execute("wait 0.02");                                 // one frame
        Assert.Equal(DroneBehaviourMode.Manual, drone.CurrentBehaviourMode);
        Assert.Equal("Drone Mode: Manual", Hud("Toast"));

        host.Execute("key P");
        // Landing resets the mode to Orbiting, and the toast reads OFF.
        Assert.Equal(DroneBehaviourMode.Orbiting, drone.CurrentBehaviourMode);
        Assert.False(drone.IsFloating);
        Assert.Equal("Drone Mode: OFF", Hud("Toast"));
    }

    [Fact]
    public void Manual_TheDriverSteersAndSendsItsTurns_OthersOnlyTakeTheRotationThatArrives()
    {
        Room(hostNear: true);
        host.Execute("key P RightAlt RightShift");
        host.Execute("wait 0.1");
        Vector3 at = speaker.transform.position;
        Quaternion facing = speaker.transform.rotation;
        // The driver's keys move and turn the drone, and each turn is sent to the other clients by
        // RPC_DroneRotation.
        host.Execute("key UpArrow");
        host.Execute("key PageUp");
        host.Execute("key LeftArrow");
        Assert.InRange(Vector3.Distance(at, speaker.transform.position), 0.1f, 0.2f);  // two steps of 5 m/s
        Assert.NotEqual(facing, speaker.transform.rotation);
        Assert.True(Logged("RPC RPC_DroneRotation (Others)"));

        // Bob takes over: cycling round to Manual on his client makes him the driver.
        foreach (int _ in new[] { 0, 1, 2 }) host.Execute("as Bob key P RightAlt RightShift");
        Assert.True(Logged($"Received Drone Mode RPC: Mode=1, Driver={bob.photonView.ViewID}"));
        at = speaker.transform.position;
        host.Execute("key UpArrow");
        Assert.Equal(at, speaker.transform.position);                // the host no longer steers
        Quaternion turned = Quaternion.Euler(0f, 123f, 0f);
        // RunAsRemote sends the rotation as Bob, and the host, no longer the driver, simply
        // applies it.
        PhotonNetwork.RunAsRemote(PhotonNetwork.PlayerListOthers[0], () => Netcode.Instance.SendDroneRotation(turned));
        Assert.Equal(turned, speaker.transform.rotation);            // Bob's turn arrives here
    }

    [Fact]
    public void O_FromAnyPlayer_TheHostPicksAWeightedMove_AndEveryClientRunsTheMoveOfThatName()
    {
        Room(hostNear: true);
        host.Execute("key O");                                     // landed: nothing
        Assert.False(Logged("Master selected dance move"));
        FloatAndPair();

        host.Execute("as Bob key O");                              // Bob asks; the host picks
        // The picked name is the text after the last ": " in the newest matching log line.
        string picked = host.Log.Last(l => l.Contains("Master selected dance move: ")).Split(": ").Last();
        Assert.Contains(picked, new[] { "Spin", "Bounce", "Wobble", "LaserShow" });
        // Every client, the host included, runs the move named in the RPC.
        Assert.True(Logged("RPC_DanceEmote called with move: " + picked));
        Assert.True(Logged("[DroneBehaviour] Dancing: " + picked));
    }

    [Fact]
    public void DanceMoves_ArePickedByWeight_4_3_2_1()
    {
        Room(hostNear: true);
        // A fixed seed makes the 4000 draws repeatable.
        UnityEngine.Random.InitState(7);
        // Each returned delegate's method name is the move name; the counts become fractions of
        // 4000.
        var counts = Enumerable.Range(0, 4000).Select(_ => drone.SelectWeightedRandomMoveForNetwork().Method.Name)
            .GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count() / 4000f);
        // Precision 1 rounds both values to one decimal, so 0.41 still passes for 0.4.
        Assert.Equal(0.4f, counts["Spin"], 1);
        Assert.Equal(0.3f, counts["Bounce"], 1);
        Assert.Equal(0.2f, counts["Wobble"], 1);
        Assert.Equal(0.1f, counts["LaserShow"], 1);
        // A name that is no move is refused by every client.
        drone.StartNetworkDance("Moonwalk");
        Assert.True(Logged("Unknown dance move: Moonwalk"));
    }

    [Fact]
    public void LaserShow_FiresBothBeamsWithTheLaserSound_ItsHitsAddThenRemoveInjury_AndPushTheHost()
    {
        Room(hostNear: true);
        host.Execute("warp -40 0 84 Bob");                          // out of the lasers' reach
        FloatAndPair();
        // With Bob far away, the host is nearest and gets paired.
        Assert.Same(me, drone.FollowTarget);
        Vector3 stood = me.Center;
        float Injury(Character c) => c.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Injury];

        Netcode.Instance.photonView.RPC("RPC_DanceEmote", RpcTarget.All, "LaserShow"); // as the host's pick arrives
        Assert.True(Logged("Received Laser Fire RPC: EffectType=0"));
        Assert.True(Logged("Playing laser sound effect: laser"));
        // Both beams exist as sPEAKerLaser objects while firing.
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "sPEAKerLaser"));
        Assert.True(Logged("Applying laser effect 0 to Host"));
        // Effect 0 adds 0.025 injury to the host.
        Assert.Equal(0.025f, Injury(me), 4);
        Assert.NotEqual(stood, me.Center);                          // pushed

        host.Execute("wait 0.65");                                  // the second volley restores
        Assert.True(Logged("Applying laser effect 1 to Host"));
        Assert.Equal(0f, Injury(me), 4);
        // A later volley adds 0.025 again, and by then both beams are gone.
        host.Execute("wait 1.5");
        Assert.Equal(0.025f, Injury(me), 4);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "sPEAKerLaser");
        // Bob is out of reach and takes no injury.
        Assert.Equal(0f, Injury(bob));
    }

    [Fact]
    public void LaserHit_OnAnotherPlayersCharacter_IsAppliedByItsOwnersClientOnly()
    {
        Room(hostNear: false);
        Vector3 push = new Vector3(0f, 0f, 10f);
        Vector3 stood = bob.Center;
        // Sent from the host's client, which does not own Bob's character.
        Netcode.Instance.SendLaserHit(bob.photonView.ViewID, 0, push);
        Assert.Equal(0f, bob.refs.afflictions.currentStatuses[0]);   // not Bob's client: nothing here
        Assert.Equal(stood, bob.Center);

        // The same message as Bob's own client takes it.
        MethodInfo rpc = typeof(Netcode).GetMethod("RPC_LaserHit", BindingFlags.Instance | BindingFlags.NonPublic);
        // Invoking the private handler as Bob's client shows that the owner applies the hit.
        PhotonNetwork.RunAsRemote(PhotonNetwork.PlayerListOthers[0], () => rpc.Invoke(Netcode.Instance, new object[] { bob.photonView.ViewID, 0, push }));
        Assert.Equal(0.025f, bob.refs.afflictions.currentStatuses[0], 4);
        // The push is applied for one fixed step: with fixedDeltaTime at 0.02, (0,0,10) moves Bob
        // 0.2 m along z.
        Assert.Equal(stood + push * Time.fixedDeltaTime, bob.Center);
    }
}
