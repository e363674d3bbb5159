/*
 * Checks cookie sign-in on the web server with ServerFixture's HTTP client. Anonymous requests to
 * protected pages redirect to /login with the requested path as returnUrl. A wrong password goes
 * back to the form with authError=true, and the right one lands on the returnUrl.
 * FreshServerLoginTests uses a fixture whose data is not seeded, to check the shipped default
 * login.
 */
using System.Net;

namespace CydeLia.Server.Web.Tests;

public class LoginTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SignInLandsOnTheReturnUrlAndOpensTheProtectedPages()
    {
        using var client = server.CreateClient();

        foreach (var page in new[] { "/tools", "/example-page" })
        {
            var anonymous = await client.GetAsync(page);
            Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
            // Uri.EscapeDataString turns "/tools" into "%2Ftools", so the expected location for
            // that page is /login?returnUrl=%2Ftools.
            Assert.Equal("/login?returnUrl=" + Uri.EscapeDataString(page), anonymous.Headers.Location!.PathAndQuery);
        }

        var failed = await server.SignInAsync(client, "/login?returnUrl=%2Ftools", "wrong");
        // OriginalString is compared because the Location is relative. Following it shows the
        // error text on the login page.
        Assert.Equal("/login?returnUrl=%2Ftools&authError=true", failed.Headers.Location!.OriginalString);
        Assert.Contains("Invalid username or password", await client.GetStringAsync(failed.Headers.Location));

        var signedIn = await server.SignInAsync(client, "/login?returnUrl=%2Ftools", ServerFixture.Password);
        Assert.Equal("/tools", signedIn.Headers.Location!.OriginalString);
        Assert.Contains("MongoId generator", await client.GetStringAsync("/tools"));
        Assert.Contains("Only signed-in users can see this page", await client.GetStringAsync("/example-page"));
    }

    [Fact]
    public async Task ProfilesAndTheirDownloadAreForAdministratorsOnly()
    {
        using var client = server.CreateClient();
        // The download URL is built from ProfilesPage.AliceId. It must redirect when signed out,
        // and after sign-in it must return a file named after that id.
        var download = $"/profiles/{ProfilesPage.AliceId}/download";

        Assert.Equal("/login?returnUrl=%2Fprofiles", (await client.GetAsync("/profiles")).Headers.Location!.PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(download)).StatusCode);

        await server.SignInAsync(client, "/login?returnUrl=%2Fprofiles", ServerFixture.Password);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/profiles")).StatusCode);
        var file = await client.GetAsync(download);
        Assert.Equal($"{ProfilesPage.AliceId}.json", file.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("\"username\": \"alice\"", await file.Content.ReadAsStringAsync());
    }
}

public sealed class EmptyDataServerFixture : ServerFixture
{
    /// <summary>
    /// Overriding Seeded to false is the only change from ServerFixture here.
    /// </summary>
    protected override bool Seeded => false;
}

public class FreshServerLoginTests(EmptyDataServerFixture server) : IClassFixture<EmptyDataServerFixture>
{
    [Fact]
    public async Task AnEmptyDataFolderSignsInTheShippedDefaultUser()
    {
        using var client = server.CreateClient();

        var signedIn = await server.SignInAsync(client, "/login?returnUrl=%2Fprofiles", "admin");
        Assert.Equal("/profiles", signedIn.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/profiles")).StatusCode);
    }
}
