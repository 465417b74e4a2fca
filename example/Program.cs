// Does the host's part, as Unity and Normcore would: builds the player object on two clients,
// A (the owner) and B, joins both to one Room and applies the typed lines.
using System;
using System.Linq;
using Normal.Realtime;
using UnityEngine;

public static class Program {
    // The player object that a scene would hold; neighbours come before the component that takes
    // them in Awake.
    public static GameObject CreatePlayer(bool ownedLocally, int shopItemIndex) {
        // Room keys each model by object name and component type, so naming both players Player is
        // what lets A's and B's components share one room copy.
        GameObject player = new GameObject("Player");
        player.AddComponent<RealtimeView>().isOwnedLocally = ownedLocally;
        player.AddComponent<Animation>();
        player.AddComponent<avatarHandAnimationSync>();
        // avatarActivator.updateAvatar matches IDs against these names, so an avatar ID of cat
        // leaves only the second object active.
        player.AddComponent<avatarActivator>().avatars = new[] { new GameObject("robot"), new GameObject("cat"), new GameObject("knight") };
        player.AddComponent<AvatarSync>();
        player.AddComponent<IntergerWatcher>();
        // AddComponent has already run Awake by now, so this index is in place before the Start
        // that StartRoom sends, but not during Awake.
        player.AddComponent<shopItemController>().curShopItemIndex = shopItemIndex;
        player.AddComponent<IntegerSync>();
        player.AddComponent<StringWatcher>();
        player.AddComponent<userPlatformFunctions>();
        player.AddComponent<StringSync>();
        player.AddComponent<presentationSyncUpdater>();
        player.AddComponent<presentationSync>();
        player.AddComponent<TextMesh>();
        player.AddComponent<userDisplayUpdater>();
        player.AddComponent<userDisplaySync>();
        return player;
    }

    // Starts both players, joins A and sends its values, then joins B to a room that holds them.
    public static Room StartRoom(GameObject a, GameObject b) {
        a.SendMessage("Start");
        b.SendMessage("Start");
        Room room = new Room();
        room.Join(a.GetComponent<RealtimeView>());
        // This Tick carries A's pending changes into the room's copy; B's Join then reads that
        // copy in full, so B starts with A's values without another Tick.
        room.Tick();
        room.Join(b.GetComponent<RealtimeView>());
        return room;
    }

    public static void Main(string[] args) {
        // The optional first argument is A's shop item index; B's is always 0.
        GameObject a = CreatePlayer(true, args.Length > 0 ? int.Parse(args[0]) : 0);
        GameObject b = CreatePlayer(false, 0);
        Room room = StartRoom(a, b);
        PrintState("A", a);
        PrintState("B", b);

        string line;
        while ((line = Console.ReadLine()) != null) {
            // Splitting into at most three parts lets the value keep its spaces: "A user Ann,
            // teacher" gives A, user and "Ann, teacher".
            string[] words = line.Split(' ', 3);
            GameObject player = words[0] == "A" ? a : words[0] == "B" ? b : null;
            // A missing value becomes an empty string rather than a usage error.
            string value = words.Length > 2 ? words[2] : "";
            // The length check runs before Apply reads words[1], so a lone word such as A prints
            // the usage instead of throwing.
            if (player == null || words.Length < 2 || !Apply(player, words[1], value)) {
                Console.WriteLine("usage: <A|B> <anim|avatar|int|string|presenter|user> <value>");
                continue;
            }
            // One Tick carries the change to the room and the other client; Update then runs on
            // both players before the state is printed.
            room.Tick();
            a.SendMessage("Update");
            b.SendMessage("Update");
            PrintState("A", a);
            PrintState("B", b);
        }
    }

    private static bool Apply(GameObject player, string what, string value) {
        switch (what) {
            case "anim": player.GetComponent<avatarHandAnimationSync>().SetAvatarAnimName(value); return true;
            case "avatar": player.GetComponent<AvatarSync>().SetAvatarID(value); return true;
            case "int":
                // A value that is not an integer returns false, so Main prints the usage and skips
                // the Tick.
                if (!int.TryParse(value, out int number))
                    return false;
                player.GetComponent<IntegerSync>().SetMyInt(number);
                return true;
            case "string": player.GetComponent<StringSync>().SetMyString(value); return true;
            case "presenter": player.GetComponent<presentationSync>().SetCurPresenter(value); return true;
            case "user": player.GetComponent<userDisplaySync>().SetUserInfo(value); return true;
            default: return false;
        }
    }

    private static void PrintState(string client, GameObject player) {
        // If no avatar is active, as before any ID is set, this prints none; a clip that was never
        // played also prints none.
        GameObject avatar = player.GetComponent<avatarActivator>().avatars.FirstOrDefault(x => x.activeSelf);
        Console.WriteLine(client + ": anim=" + (player.GetComponent<Animation>().playingClip ?? "none")
            + " avatar=" + (avatar != null ? avatar.name : "none")
            + " int=" + player.GetComponent<IntergerWatcher>().myInt
            + " string=" + player.GetComponent<StringWatcher>().myString
            + " presenter=" + player.GetComponent<presentationSyncUpdater>().presenter
            + " user=" + player.GetComponent<userDisplayUpdater>()._textMesh.text);
    }
}
