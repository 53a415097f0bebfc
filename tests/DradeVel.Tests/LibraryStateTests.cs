/*
 * Drives LibraryState against the fixture server through account flows. They cover registering and
 * signing in, resuming or ending a saved session, and syncing favourites and progress between two
 * devices of one account. They also cover a one-time import of the guest library, the master
 * device's control of the device list and its limit, and the upload of guest history. Each device
 * is a new LibraryState built after a fresh installation.json. Deleting a library file before a
 * second sign-in means whatever that device then shows came from the server.
 */
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

[Collection("library")]
public class LibraryStateTests(FilmsServerFixture server)
{
    const string Password = "correct-horse-battery";
    /// <summary>
    /// A new address per call keeps accounts from separate tests and separate runs apart on the
    /// same server.
    /// </summary>
    static string Email() => $"user-{Guid.NewGuid():N}@mail.example";
    // Each test keeps to its own titles: the guest library is shared by the whole run.
    static JsonObject Movie(string id) => new() { ["catalog_id"] = id, ["title"] = "Фильм " + id, ["type"] = "movie" };

    /// <summary>Another installation of the app: LibraryState takes its device id from installation.json.</summary>
    LibraryState Device()
    {
        // Saving first means the LibraryState built next sees a new installation id and acts as a
        // separate device.
        Data.Save("installation.json", new JsonObject { ["id"] = Guid.NewGuid().ToString() });
        return new LibraryState(server.Api());
    }

    /// <summary>A second device of the account, starting with no library file, so what it shows came through the server.</summary>
    async Task<LibraryState> SecondDevice(string email, LibraryState first)
    {
        var other = Device();
        // The library file is named by user id, so both devices of the account would share it in
        // the one data folder; deleting it leaves the second device nothing local.
        File.Delete(Path.Combine(Data.Root, $"library-{first.UserId}.json"));
        await other.Login(email, Password);
        return other;
    }

    [Fact]
    public async Task RegisterAndSignInWhileAWrongPasswordOrATakenEmailIsRefused()
    {
        string email = Email();
        var library = Device();
        await library.Login(email, Password, true);
        await library.Logout();
        Assert.False(library.SignedIn);
        // A wrong password fails with an IOException carrying the server's message, and
        // registering the same address upper-cased is refused, so addresses compare without regard
        // to case.
        Assert.Equal("Неверная почта или пароль.", (await Assert.ThrowsAsync<IOException>(() => library.Login(email, "wrong-password"))).Message);
        Assert.Equal("Эта почта уже зарегистрирована.",
            (await Assert.ThrowsAsync<IOException>(() => library.Login(email.ToUpperInvariant(), Password, true))).Message);
        Assert.False(library.SignedIn);
        await library.Login(email, Password);
        // The next start of the app resumes the saved session, and the server still accepts it.
        var restarted = new LibraryState(server.Api());
        await restarted.ValidateSession();
        Assert.Equal((email, library.UserId), (restarted.Email, restarted.UserId));
        // RebuildCatalog throws an IOException for an ordinary account and returns true once
        // signed in with the admin address.
        await Assert.ThrowsAsync<IOException>(restarted.RebuildCatalog);
        await restarted.Login("catalog.admin@mail.example", Password, true);
        Assert.True(await restarted.RebuildCatalog());
    }

    [Fact]
    public async Task AStartWithTheServerAwayKeepsTheSessionAndOneTheServerNoLongerKnowsEndsIt()
    {
        var library = Device();
        await library.Login(Email(), Password, true);
        server.Stub("fixture-offline?on=1");
        // With the server offline, validation keeps the session rather than signing out.
        try { await library.ValidateSession(); }
        finally { server.Stub("fixture-offline?on=0"); }
        Assert.True(library.SignedIn);
        // Another start of the app signs the same session out on the server.
        await new LibraryState(server.Api()).Logout();
        await library.ValidateSession();
        Assert.False(library.SignedIn);
    }

    [Fact]
    public async Task FavouritesAndProgressReachAnotherDeviceAndSoDoesTheirRemoval()
    {
        string email = Email();
        var film = Movie("sync-film");
        var first = Device();
        await first.Login(email, Password, true);
        first.ToggleFavorite(film);
        // The file path uses a backslash and mixed case; the check below compares through
        // Normalize, so only the normalized form has to survive the round trip.
        first.MarkProgress(film, new JsonObject { ["magnet"] = "magnet:?xt=urn:btih:" + new string('a', 40) }, 0, "Disc 1\\Part 2.mkv", 2, true);
        // More edits than one request carries, and more records than one page of changes.
        for (int i = 0; i < 60; i++) first.ToggleFavorite(Movie("bulk-" + i));
        await first.Sync();
        var second = await SecondDevice(email, first);
        // Before its own Sync the second device has no favourites, which confirms the deleted file
        // left it empty.
        Assert.False(second.IsFavorite(film));
        await second.Sync();
        // 61 is the sync-film plus the 60 bulk titles, all delivered although they exceed one
        // request and one page.
        Assert.Equal(61, second.Favorites.Count());
        var progress = second.Progress(film)!;
        Assert.Equal(LibraryState.Normalize("disc 1/PART 2.mkv"), LibraryState.Normalize(Data.Text(progress, "file")));
        // Progress for episode key 2 arrives with watched set to true.
        Assert.Equal("true", Data.Text(progress["episode_progress"]?["2"], "watched"));

        // Toggling again removes the favourite, so the removal, not only the addition, has to
        // travel through the server.
        first.ToggleFavorite(film);
        first.RemoveProgress(film);
        await first.Sync();
        await second.Sync();
        Assert.False(second.IsFavorite(film));
        Assert.Null(second.Progress(film));
    }

    [Fact]
    public async Task AGuestLibraryIsImportedOnceAfterSignIn()
    {
        var film = Movie("guest-film");
        // Deleting the guest library and blanking account.json start this test signed out with an
        // empty guest library, whatever earlier tests in the collection left.
        File.Delete(Path.Combine(Data.Root, "library-guest.json"));
        Data.Save("account.json", new JsonObject());
        var library = Device();
        library.ToggleFavorite(film);
        string email = Email();
        await library.Login(email, Password, true);
        await library.Sync();
        var other = await SecondDevice(email, library);
        await other.Sync();
        Assert.True(other.IsFavorite(film));
        // Removed from the account, the guest's favourite stays away on the next sign-in.
        library.ToggleFavorite(film);
        await library.Sync();
        await library.Logout();
        // After Logout the device shows the guest library again, which still holds the favourite
        // locally.
        Assert.True(library.IsFavorite(film));
        await library.Login(email, Password);
        await library.Sync();
        Assert.False(library.IsFavorite(film));
        // Nor does it go to another account.
        await library.Login(Email(), Password, true);
        await library.Sync();
        Assert.False(library.IsFavorite(film));
    }

    [Fact]
    public async Task OnlyTheMasterRemovesDevicesAndARemovedDeviceFallsBackToTheGuestLibrary()
    {
        string email = Email();
        var film = Movie("device-film");
        var master = Device();
        await master.Login(email, Password, true);
        master.ToggleFavorite(film);
        await master.Sync();
        var other = await SecondDevice(email, master);
        await other.Sync();
        var listed = await master.Devices();
        // The server reports a limit of five devices for the account.
        Assert.Equal(5, Data.Number(listed, "limit"));
        // Exactly one row is marked current, and for the device that registered the account it is
        // also the master.
        var self = Data.Rows(listed, "devices").Single(x => Data.Text(x, "current") == "true");
        Assert.Equal("true", Data.Text(self, "master"));
        string otherId = Data.Rows(listed, "devices").Single(x => x != self).Text("id");
        Assert.Equal("Удалять устройства может только мастер-устройство.",
            (await Assert.ThrowsAsync<IOException>(() => other.Devices(self.Text("id")))).Message);

        // Renaming through RemoteRequest is allowed from a device that is not the master, unlike
        // removal.
        await other.RemoteRequest("manage", new JsonObject { ["action"] = "rename", ["device_id"] = otherId, ["name"] = "Гостиная" });
        var names = await master.RemoteRequest("manage", new JsonObject { ["action"] = "list" });
        Assert.Equal("Гостиная", Data.Rows(names, "devices").Single(x => x.Text("id") == otherId).Text("name"));

        // Master, second device and these three make five, the limit above, so a sixth login is
        // refused.
        for (int i = 0; i < 3; i++) await Device().Login(email, Password);
        Assert.Equal("Достигнут лимит устройств. Освободите место с мастер-устройства.",
            (await Assert.ThrowsAsync<IOException>(() => Device().Login(email, Password))).Message);

        Assert.DoesNotContain(Data.Rows(await master.Devices(otherId), "devices"), x => x.Text("id") == otherId);
        // Once removed, the device's next Sync throws AccountSessionExpired and signs it out,
        // leaving the guest library without the account's favourite.
        await Assert.ThrowsAsync<AccountSessionExpired>(other.Sync);
        Assert.False(other.SignedIn);
        Assert.False(other.IsFavorite(film));
    }

    [Fact]
    public async Task AGuestsHistoryGoesUpOncePerChangeAndSigningInLinksIt()
    {
        var film = Movie("history-film");
        File.Delete(Path.Combine(Data.Root, "library-guest.json"));
        // The guest session file holds the revision checked below; removing it starts the count
        // afresh.
        File.Delete(Path.Combine(Data.Root, "guest-session.json"));
        Data.Save("account.json", new JsonObject());
        var guest = Device();
        guest.SaveProgress(film, new JsonObject { ["title"] = "Гостевой просмотр", ["position"] = 7000, ["viewed"] = 5 });
        await guest.Sync();
        // The second Sync has nothing new to send, so the revision stays at 1.
        await guest.Sync();
        var session = Data.Read("guest-session.json");
        Assert.Equal(1, Data.Number(session, "revision"));

        // Signing in links the guest's uploads to the account.
        string email = Email();
        await guest.Login(email, Password, true);
        // The server's record for this email lists exactly one guest, whose history holds the
        // title saved before sign-in.
        var kept = Assert.Single(Data.Rows(server.Stub("stub/guest-history?email=" + Uri.EscapeDataString(email)), "guests"));
        Assert.Equal("Гостевой просмотр", Data.Rows(kept, "history").Single().Text("title"));
    }
}
