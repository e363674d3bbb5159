/*
 * Posts requests to the /casino/sendmoney endpoint of a server started on a temporary data folder
 * seeded with one profile, then checks the JSON answer and what ended up in that profile's
 * dialogue records. PostAsync sends the session as the PHPSESSID cookie and defaults it to the
 * seeded profile's id, so a request counts as coming from that profile unless another session is
 * passed. The success test reloads the profile from disk before looking at the mail. The refusal
 * test checks that none of its five bad requests leaves any dialogue behind.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Servers;

namespace ServerMods.Tests;

public class CasinoApiTests
{
    private const string ProfileId = "0123456789abcdef01234567";
    private const string Rub = "5449016a4bdc2d6f028b456f";

    /// <summary>
    /// The profile file is written before the server starts, so it is present when the server reads
    /// its data folder; its info id and pmc character id both equal ProfileId.
    /// </summary>
    private static Task<TestServer> StartWithProfileAsync() => TestServer.StartAsync(data =>
    {
        Directory.CreateDirectory(Path.Combine(data, "profiles"));
        File.WriteAllText(Path.Combine(data, "profiles", ProfileId + ".json"),
            "{\"info\":{\"id\":\"" + ProfileId + "\",\"username\":\"tester\"},\"characters\":{\"pmc\":{\"_id\":\"" + ProfileId + "\"}}}");
    });

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-success status, so refused requests must still
    /// come back with a success status and carry an error property in the body.
    /// </summary>
    private static async Task<JsonElement> PostAsync(TestServer server, object body, string session = ProfileId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/casino/sendmoney") { Content = JsonContent.Create(body) };
        request.Headers.Add("Cookie", $"PHPSESSID={session}");
        var response = await server.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task SendMoney_MailsARoubleStackThatExpiresInSevenDays()
    {
        await using var server = await StartWithProfileAsync();

        // JsonContent.Create uses web serializer defaults, so the anonymous properties go out in
        // camel case as profileId and amount, the names quoted in the error text.
        var answer = await PostAsync(server, new { ProfileId, Amount = 125000 });

        Assert.True(answer.GetProperty("success").GetBoolean());
        // the mail is in the saved profile file, as the server reads it back
        var saveServer = server.Get<SaveServer>();
        // Reloading from the file makes the assertions prove the mail was saved, not only held in
        // memory.
        await saveServer.LoadProfileAsync(new MongoId(ProfileId));
        var message = Assert.Single(saveServer.GetProfile(new MongoId(ProfileId))!.DialogueRecords!.Values.SelectMany(d => d.Messages));
        var item = Assert.Single(message.Items!.Data);
        Assert.Equal(Rub, item.Template.ToString());
        Assert.Equal(125000, item.Upd!.StackObjectsCount);
        // The money item has to hang under the stash id that the message's item bundle declares.
        Assert.Equal(message.Items.Stash.ToString(), item.ParentId);
        // 604800 seconds is 7 × 24 × 3600, the seven days in the test name.
        Assert.Equal(604800, message.MaxStorageTime);
        Assert.True(message.HasRewards);
    }

    [Fact]
    public async Task SendMoney_RefusesUnknownProfileBadAmountAndAnotherSession()
    {
        await using var server = await StartWithProfileAsync();

        // Here the session matches the requested id, so the only fault is the missing profile;
        // each later call changes one thing from a valid request.
        var unknown = await PostAsync(server, new { ProfileId = "aaaaaaaaaaaaaaaaaaaaaaaa", Amount = 10 }, "aaaaaaaaaaaaaaaaaaaaaaaa");
        // An amount of 0 gets the same answer as a missing field.
        var zero = await PostAsync(server, new { ProfileId, Amount = 0 });
        var noProfile = await PostAsync(server, new { Amount = 10 });
        var otherSession = await PostAsync(server, new { ProfileId, Amount = 10 }, "aaaaaaaaaaaaaaaaaaaaaaaa");
        // An empty cookie value must still be refused as a session mismatch.
        var noSession = await PostAsync(server, new { ProfileId, Amount = 10 }, "");

        Assert.Equal("Profile not found", unknown.GetProperty("error").GetString());
        Assert.Equal("Profile does not match the session", otherSession.GetProperty("error").GetString());
        Assert.Equal("Profile does not match the session", noSession.GetProperty("error").GetString());
        Assert.Equal("Missing profileId or amount", zero.GetProperty("error").GetString());
        Assert.Equal("Missing profileId or amount", noProfile.GetProperty("error").GetString());
        // The `?? []` lets null records count as empty, so the assertion holds whether the server
        // never created the collection or left it empty.
        Assert.Empty(server.Get<SaveServer>().GetProfile(new MongoId(ProfileId))!.DialogueRecords ?? []);
    }
}
