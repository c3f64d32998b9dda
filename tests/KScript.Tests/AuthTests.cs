using System.Net;
using Xunit;

namespace KScript.Tests;

public class AuthTests
{
    // API routes: JSON errors, and no CSRF form token to carry.
    private const string Api = """
        import KScript.Http
        import KScript.Auth

        fn signup(json) {
          $user = @register($json.email, $json.password)
          @login($user)
          return @response({ email: $user.email }, status: 201)
        }

        fn signin(json) {
          $user = @attempt($json.email, $json.password)
          if $user == null {
            return @response({ error: "wrong email or password" }, status: 422)
          }
          return { email: $user.email }
        }

        fn me() {
          return { email: @user().email }
        }

        Routes {
          Post(path: /signup, to: @signup)
          Post(path: /login, to: @signin)
          Get(path: /me, to: @me, middleware: [auth])
        }
        """;

    private static Task<ServedSite> Site() => new ServedSite().Write("api.kscript", Api).StartAsync();

    // Sites without a project share the kscript app's user store, so each test signs up its own address.
    private static string Email() => "ada-" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

    [Fact]
    public async Task SignUpSignsInAndTheGuardedRouteLetsThemThrough()
    {
        await using var site = await Site();
        var email = Email();
        var signup = await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        Assert.Equal(HttpStatusCode.Created, signup.StatusCode);
        Assert.True(signup.Headers.Contains("Set-Cookie"));
        var me = await site.Client.GetAsync("/api/me");
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.Contains(email, await me.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignInChecksThePassword()
    {
        await using var site = await Site();
        var email = Email();
        await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        using var other = new HttpClient { BaseAddress = site.Client.BaseAddress };
        var wrong = await other.PostAsync("/api/login", new StringContent("{\"email\":\"" + email + "\",\"password\":\"wrong horse battery\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal((HttpStatusCode)422, wrong.StatusCode);
        var right = await other.PostAsync("/api/login", new StringContent("{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
    }

    [Fact]
    public async Task GuardedRouteRefusesAVisitorWithoutASession()
    {
        await using var site = await Site();
        var me = await site.Client.GetAsync("/api/me");
        Assert.Equal(HttpStatusCode.Unauthorized, me.StatusCode);
        Assert.Contains("\"error\"", await me.Content.ReadAsStringAsync());
    }
}
