/*
 * Checks with xUnit that each synced value set on one player reaches the other client after a Room
 * tick, and also reaches a third client that joins later. xUnit builds a fresh instance for each
 * test, so every test gets new players a, b and c, built as the example host builds them. All but
 * the last test start A and B through Program.StartRoom, so A's initial values are in the room
 * before B joins. Further tests pin the rule for pending local changes, check that setting an
 * unchanged value raises no event, and check that a model's reader skips property IDs it does not
 * know.
 */
using System.Linq;
using Normal.Realtime;
using Normal.Realtime.Serialization;
using UnityEngine;
using Xunit;

public class SyncTests {
    /// <summary>
    /// A owns its view and picks shop item 2, which
    /// OwnersShopItemReachesLaterClientAndNegativeIntegersArrive expects to reach B as its int.
    /// </summary>
    private readonly GameObject a = Program.CreatePlayer(true, 2);
    private readonly GameObject b = Program.CreatePlayer(false, 0);
    // A client whose model is bound before its Start runs, as for an avatar spawned on joining.
    private readonly GameObject c = Program.CreatePlayer(false, 0);

    private static string ActiveAvatar(GameObject player) {
        return string.Join(",", player.GetComponent<avatarActivator>().avatars.Where(x => x.activeSelf).Select(x => x.name));
    }

    [Fact]
    public void HandAnimationPlaysOnBothClientsAndIgnoresBlankNames() {
        Room room = Program.StartRoom(a, b);
        a.GetComponent<avatarHandAnimationSync>().SetAvatarAnimName("wave");
        room.Tick();
        Assert.Equal("wave", a.GetComponent<Animation>().playingClip);
        Assert.Equal("wave", b.GetComponent<Animation>().playingClip);
        // c joins with no Tick and no Start, so its clip can only come from the full copy of the
        // room state that Join reads.
        room.Join(c.GetComponent<RealtimeView>());
        Assert.Equal("wave", c.GetComponent<Animation>().playingClip);

        b.GetComponent<avatarHandAnimationSync>().SetAvatarAnimName("  ");
        room.Tick();
        Assert.Equal("wave", a.GetComponent<Animation>().playingClip);
        Assert.Equal("wave", b.GetComponent<Animation>().playingClip);
    }

    [Fact]
    public void AvatarIDActivatesThatAvatarAloneOnBothClients() {
        Room room = Program.StartRoom(a, b);
        // No avatar is active until some client sets an ID.
        Assert.Equal("", ActiveAvatar(b));
        b.GetComponent<AvatarSync>().SetAvatarID("cat");
        room.Tick();
        Assert.Equal("cat", ActiveAvatar(a));
        Assert.Equal("cat", ActiveAvatar(b));
        room.Join(c.GetComponent<RealtimeView>());
        Assert.Equal("cat", ActiveAvatar(c));
    }

    [Fact]
    public void OwnersShopItemReachesLaterClientAndNegativeIntegersArrive() {
        int updates = 0;
        // The listener is added before StartRoom, so the single update counted below is the one B
        // gets on starting and joining.
        b.GetComponent<IntergerWatcher>().intUpdated.AddListener(() => updates++);
        Room room = Program.StartRoom(a, b);
        Assert.Equal(2, b.GetComponent<IntergerWatcher>().myInt);
        Assert.Equal(1, updates);

        // A negative value must survive the round trip to B and the echo back to A.
        a.GetComponent<IntegerSync>().SetMyInt(-7);
        room.Tick();
        Assert.Equal(-7, b.GetComponent<IntergerWatcher>().myInt);
        Assert.Equal(-7, a.GetComponent<IntergerWatcher>().myInt);
    }

    [Fact]
    public void OwnersPlatformReachesOtherClientAndItsStringComesBack() {
        int updates = 0;
        b.GetComponent<StringWatcher>().stringUpdated.AddListener(() => updates++);
        Room room = Program.StartRoom(a, b);
        // B's string starts as the owner's platform name, and that arrives with exactly one event.
        Assert.Equal(Application.platform.ToString(), b.GetComponent<StringWatcher>().myString);
        Assert.Equal(1, updates);

        // B does not own the view, yet its string still reaches A.
        b.GetComponent<StringSync>().SetMyString("hello world");
        room.Tick();
        Assert.Equal("hello world", a.GetComponent<StringWatcher>().myString);
    }

    [Fact]
    public void PresenterReachesBothClients() {
        Room room = Program.StartRoom(a, b);
        a.GetComponent<presentationSync>().SetCurPresenter("alice");
        room.Tick();
        Assert.Equal("alice", a.GetComponent<presentationSyncUpdater>().presenter);
        Assert.Equal("alice", b.GetComponent<presentationSyncUpdater>().presenter);
        room.Join(c.GetComponent<RealtimeView>());
        Assert.Equal("alice", c.GetComponent<presentationSyncUpdater>().presenter);
    }

    [Fact]
    public void UserInformationShowsOnBothDisplays() {
        Room room = Program.StartRoom(a, b);
        b.GetComponent<userDisplaySync>().SetUserInfo("Ann, teacher");
        room.Tick();
        Assert.Equal("Ann, teacher", a.GetComponent<TextMesh>().text);
        Assert.Equal("Ann, teacher", b.GetComponent<TextMesh>().text);
        room.Join(c.GetComponent<RealtimeView>());
        Assert.Equal("Ann, teacher", c.GetComponent<TextMesh>().text);
    }

    [Fact]
    public void PendingLocalChangeHoldsOffRemoteValueUntilBothAreAcknowledged() {
        Room room = Program.StartRoom(a, b);
        int updatesOnB = 0;
        // The listener is added after StartRoom, so only events from the Tick below are counted.
        b.GetComponent<StringWatcher>().stringUpdated.AddListener(() => updatesOnB++);
        a.GetComponent<StringSync>().SetMyString("from A");
        b.GetComponent<StringSync>().SetMyString("from B");
        // Room.Tick sends A's update first because A joined first, and sends B's second, so from B
        // is the last value A reads and the value the room's copy ends with.
        room.Tick();
        // B saw only its own change: A's value arrived while B's was pending.
        Assert.Equal(1, updatesOnB);
        Assert.Equal("from B", b.GetComponent<StringWatcher>().myString);
        Assert.Equal("from B", a.GetComponent<StringWatcher>().myString);

        // Once acknowledged, B's value no longer holds off A's.
        a.GetComponent<StringSync>().SetMyString("from A");
        room.Tick();
        Assert.Equal("from A", b.GetComponent<StringWatcher>().myString);
    }

    [Fact]
    public void SettingTheCurrentValueRaisesNoEvent() {
        Room room = Program.StartRoom(a, b);
        int updates = 0;
        a.GetComponent<IntergerWatcher>().intUpdated.AddListener(() => updates++);
        b.GetComponent<IntergerWatcher>().intUpdated.AddListener(() => updates++);
        // Both clients already hold 2 from A's shop item index, so neither watcher should fire.
        a.GetComponent<IntegerSync>().SetMyInt(2);
        b.GetComponent<IntegerSync>().SetMyInt(2);
        room.Tick();
        Assert.Equal(0, updates);
    }

    [Fact]
    public void ModelSkipsUnknownPropertiesAndReadsItsOwn() {
        // The buffer is sized exactly by the length helpers. IDs 7 and 8 are not read by the
        // model, and 300 takes two varint bytes, so skipping must step over a multi-byte value. ID
        // 1 is read back as presenter.
        byte[] buffer = new byte[WriteStream.WriteVarint32Length(7, 300) + WriteStream.WriteStringLength(8, "x")
            + WriteStream.WriteStringLength(1, "bob")];
        WriteStream stream = new WriteStream(buffer);
        stream.WriteVarint32(7, 300);
        stream.WriteString(8, "x");
        stream.WriteString(1, "bob");
        presentationSyncModel model = new presentationSyncModel();
        model.Read(new ReadStream(buffer), new StreamContext { fullModel = true });
        Assert.Equal("bob", model.presenter);
    }
}
