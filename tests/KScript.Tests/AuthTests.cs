/*
 * Exercises the auth features through sites that ServedSite serves from script files: sessions,
 * guarded and guest routes, API tokens, policies, password resets, CSRF, OpenID sign-in, passkeys
 * and the scaffolded sign-in kit. Each test builds and starts its own site and drives it over
 * HTTP. site.Client carries one visitor's session from request to request, while a new HttpClient
 * plays a second visitor who has none. Passkey tests run a Python script as the authenticator, and
 * the kit tests read links from mail caught by a local SMTP server.
 */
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

        fn welcome() {
          return { welcome: true }
        }

        Routes {
          Post(path: /signup, to: @signup)
          Post(path: /login, to: @signin)
          Get(path: /me, to: @me, middleware: [auth])
          Get(path: /welcome, to: @welcome, middleware: [guest])
        }
        """;

    /// <summary>
    /// The script is written as api.kscript, and its routes are requested under /api (/welcome
    /// becomes /api/welcome), as every request below shows.
    /// </summary>
    private static Task<ServedSite> Site() => new ServedSite().Write("api.kscript", Api).StartAsync();

    // Sites without a project share the kscript app's user store, so each test signs up its own address.
    private static string Email() => "ada-" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

    [Fact]
    public async Task SignUpSignsInAndTheGuardedRouteLetsThemThrough()
    {
        await using var site = await Site();
        var email = Email();
        // Before any sign-up the guest route lets the visitor through.
        Assert.Equal(HttpStatusCode.OK, (await site.Client.GetAsync("/api/welcome")).StatusCode);
        var signup = await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        Assert.Equal(HttpStatusCode.Created, signup.StatusCode);
        // The /api/me check below depends on site.Client sending back the session cookie that
        // @login set.
        Assert.True(signup.Headers.Contains("Set-Cookie"));
        var me = await site.Client.GetAsync("/api/me");
        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.Contains(email, await me.Content.ReadAsStringAsync());
        // The guest middleware keeps a signed-in user off a page for guests.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Client.GetAsync("/api/welcome")).StatusCode);
    }

    [Fact]
    public async Task SignInChecksThePassword()
    {
        await using var site = await Site();
        var email = Email();
        await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        // A second client shares the address but not the session, so the sign-in is checked from
        // scratch.
        using var other = new HttpClient { BaseAddress = site.Client.BaseAddress };
        var wrong = await other.PostAsync("/api/login", new StringContent("{\"email\":\"" + email + "\",\"password\":\"wrong horse battery\"}", System.Text.Encoding.UTF8, "application/json"));
        // 422 is the status the script's signin returns when @attempt gives null.
        Assert.Equal((HttpStatusCode)422, wrong.StatusCode);
        var right = await other.PostAsync("/api/login", new StringContent("{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}", System.Text.Encoding.UTF8, "application/json"));
        // With the right password signin returns a plain map, which comes back as 200.
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
    }

    [Fact]
    public async Task GuardedRouteRefusesAVisitorWithoutASession()
    {
        await using var site = await Site();
        // No earlier request means no session, so the auth middleware refuses with 401 and a JSON
        // error body.
        var me = await site.Client.GetAsync("/api/me");
        Assert.Equal(HttpStatusCode.Unauthorized, me.StatusCode);
        Assert.Contains("\"error\"", await me.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PublishedUserModelKeepsTheUsersSignedUp()
    {
        // The site is started only after publishing, because the config names User as the user
        // model and the model file must exist first.
        await using var site = new ServedSite();
        site.Write("kscript.json", "{\"name\": \"people\", \"packages\": [\"KScript.Data\"], \"http\": {\"auth\": {\"users\": \"User\"}}}").Write("api.kscript", Api);
        var output = new StringWriter();
        // PublishCommand returns 0 on success; output and errors go to the same writer.
        Assert.Equal(0, KScript.Scaffolding.PublishCommand.Run(["User", "--dir", site.Folder], output, output));
        Assert.Contains("email: email", File.ReadAllText(Path.Combine(site.Folder, "models", "user.kscript")));
        await site.StartAsync();
        var email = Email();
        Assert.Equal(HttpStatusCode.Created, (await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}")).StatusCode);
        Assert.Contains(email, await site.Client.GetStringAsync("/api/me"));
        // The user is a record of the project's User model, in its database.
        var run = new StringWriter();
        // A separate interpreter, working in the site's folder, counts the users. The count is 1
        // because this project's database holds only the one sign-up above.
        new KScript.Runtime.Interpreter(new KScript.Runtime.KScriptHost(run, run) { WorkingDirectory = site.Folder })
            .RunFile(site.Write("count.kscript", "import KScript.Data\nimport \"models/user.kscript\"\necho User->count()\n").Folder + "/count.kscript");
        Assert.Equal("1", run.ToString().Trim());
    }

    [Fact]
    public void OwnableNoteMigratesAndKnowsItsOwner()
    {
        // This test needs no served site; the scaffolding and database commands work directly on
        // the folder.
        string folder = DataTests.Folder();
        var output = new StringWriter();
        Assert.Equal(0, KScript.Scaffolding.PublishCommand.Run(["Guest", "Ownable", "--dir", folder], output, output));
        // Note extends the published Ownable model and adds only a title, so its owner field comes
        // from Ownable.
        File.WriteAllText(Path.Combine(folder, "models", "note.kscript"), "import KScript.Data\nimport KScript.Auth\n\nmodel Note extends Ownable {\n  title: string\n}\n");
        // diff and migrate must both succeed before any record is created, so the Note table
        // exists when the script runs.
        Assert.Equal(0, KScript.Databases.DbCommand.Run(["diff"], output, output, folder));
        Assert.Equal(0, KScript.Databases.DbCommand.Run(["migrate"], output, output, folder));
        const string head = "import KScript.Data\nimport KScript.Auth\nimport \"models/note.kscript\"\n";
        // Notes come ordered by title, and "first" sorts before "second", so the first note's
        // owner's email comes first. with(user) loads each note's owner for $note.user.
        Assert.Equal("ada@example.com\nbob@example.com", DataTests.Run(folder, head + """
            $ada = User->create(email: 'ada@example.com', password: 'correct horse battery')
            Note->create(title: 'first', user: $ada)
            Note->create(title: 'second', user: User->create(email: 'bob@example.com', password: 'another long secret'))
            for note in Note->with(user)->order_by(title)->get() {
              echo $note.user.email
            }
            """));
        // Creating a Note without a user is refused with a message naming the missing owner.
        Assert.Contains("needs an owner", Assert.Throws<KScript.Runtime.KScriptException>(() => DataTests.Run(folder, head + "Note->create(title: 'mine')")).Message);
    }

    /// <summary>
    /// The kit script returns an API token at sign-up, declares a policy that allows update only
    /// when the post's owner equals the user's email, and exposes reset and guest-acting routes.
    /// </summary>
    private const string Kit = """
        import KScript.Http
        import KScript.Auth

        type Post {
          owner: string
        }

        policy for Post {
          fn update(user, post) => $post.owner == $user.email
        }

        fn signup(json) {
          $user = @register($json.email, $json.password)
          @login($user)
          return @response({ token: @create_token() }, status: 201)
        }

        fn me() {
          return { email: @user().email }
        }

        fn may() {
          return { mine: @can(update, Post(owner: @user().email)), theirs: @can(update, Post(owner: 'x@example.com')) }
        }

        fn as_guest() {
          @acting_as_guest()
          return { signed_in: @is_signed_in() }
        }

        fn forgot(json) {
          return { token: @password_reset($json.email) }
        }

        fn reset(json) {
          @reset_password($json.token, $json.password)
          return { ok: true }
        }

        fn signin(json) {
          return { ok: @attempt($json.email, $json.password) != null }
        }

        Routes {
          Post(path: /signup, to: @signup)
          Get(path: /me, to: @me, middleware: [auth])
          Get(path: /may, to: @may, middleware: [auth])
          Get(path: /as-guest, to: @as_guest, middleware: [auth])
          Post(path: /forgot, to: @forgot)
          Post(path: /reset, to: @reset)
          Post(path: /login, to: @signin)
        }
        """;

    /// <summary>
    /// Takes the first "token" string out of a JSON body; with no match Groups[1].Value is an empty
    /// string.
    /// </summary>
    private static string Token(string json) => System.Text.RegularExpressions.Regex.Match(json, "\"token\":\"([^\"]+)\"").Groups[1].Value;

    [Fact]
    public async Task ApiTokenSignsARequestInWithoutASession()
    {
        await using var site = await new ServedSite().Write("api.kscript", Kit).StartAsync();
        var email = Email();
        var token = Token(await (await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}")).Content.ReadAsStringAsync());
        using var other = new HttpClient { BaseAddress = site.Client.BaseAddress };
        // This client never signed up, so only the Bearer token can sign the request in.
        other.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Contains(email, await other.GetStringAsync("/api/me"));
        // One extra character breaks the token and the request gets 401.
        other.DefaultRequestHeaders.Authorization = new("Bearer", token + "x");
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task PolicyDecidesWhatTheUserMayDo()
    {
        await using var site = await new ServedSite().Write("api.kscript", Kit).StartAsync();
        await site.PostJson("/api/signup", "{\"email\":\"" + Email() + "\",\"password\":\"correct horse battery\"}");
        // mine is true because that post's owner is the signed-in email; theirs names another
        // address.
        Assert.Equal("{\"mine\":true,\"theirs\":false}", await site.Client.GetStringAsync("/api/may"));
        // Acting as a guest inside the signed-in request leaves no user signed in.
        Assert.Equal("{\"signed_in\":false}", await site.Client.GetStringAsync("/api/as-guest"));
    }

    [Fact]
    public async Task PasswordResetTokenWorksOnce()
    {
        await using var site = await new ServedSite().Write("api.kscript", Kit).StartAsync();
        var email = Email();
        await site.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        // The kit's /forgot returns the reset token in its JSON, so no mail is needed.
        var token = Token(await (await site.PostJson("/api/forgot", "{\"email\":\"" + email + "\"}")).Content.ReadAsStringAsync());
        var reset = "{\"token\":\"" + token + "\",\"password\":\"another horse battery\"}";
        Assert.Equal(HttpStatusCode.OK, (await site.PostJson("/api/reset", reset)).StatusCode);
        // The same token a second time answers 422: it was used up by the first reset.
        Assert.Equal((HttpStatusCode)422, (await site.PostJson("/api/reset", reset)).StatusCode);
        // "true" means @attempt found the user with the new password.
        Assert.Contains("true", await (await site.PostJson("/api/login", "{\"email\":\"" + email + "\",\"password\":\"another horse battery\"}")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task FormPostWithoutTheCsrfTokenIsRefused()
    {
        // Written as routes.kscript, these routes answer at the root (/token, /note), unlike the
        // /api routes of api.kscript.
        await using var site = await new ServedSite().Write("routes.kscript", """
            import KScript.Http
            import KScript.Auth

            fn token() {
              return { token: @csrf_token() }
            }

            fn note(form) {
              return { saved: $form.text }
            }

            Routes {
              Get(path: /token, to: @token)
              Post(path: /note, to: @note)
            }
            """).StartAsync();
        // A form post without a _token field is refused with 419.
        Assert.Equal((HttpStatusCode)419, (await site.Client.PostAsync("/note", new FormUrlEncodedContent([new("text", "hi")]))).StatusCode);
        var token = Token(await site.Client.GetStringAsync("/token"));
        // The token was fetched by the same client, and a post carrying it as _token is accepted.
        var saved = await site.Client.PostAsync("/note", new FormUrlEncodedContent([new("text", "hi"), new("_token", token)]));
        Assert.Contains("\"saved\":\"hi\"", await saved.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignInWithAnotherSiteThroughItsOpenIdProvider()
    {
        // The provider is another kscript site with http.auth.provider: the app's own OidcProvider stands in for the outside one.
        Environment.SetEnvironmentVariable("KSCRIPT_TEST_OIDC_KEYS", KScript.Runtime.Jose.NewKeySet());
        // Both sites read this secret variable: the provider for the registered client's secret
        // and the app for its own.
        Environment.SetEnvironmentVariable("KSCRIPT_TEST_CLIENT_SECRET", "a-client-secret-of-at-least-32-characters");
        await using var provider = new ServedSite();
        // Both sites are created before either config is written, because each config needs the
        // other's Url, which is read before StartAsync.
        await using var app = new ServedSite();
        provider.Write("kscript.json", "{\"name\": \"provider\", \"http\": {\"auth\": {\"provider\": {\"issuer\": \"" + provider.Url + "\", \"keys_env\": \"KSCRIPT_TEST_OIDC_KEYS\", \"clients\": \"clients.json\"}}}}")
            .Write("clients.json", "[{\"client_id\": \"app\", \"redirect_uris\": [\"" + app.Url + "/callback\"], \"client_secret_env\": \"KSCRIPT_TEST_CLIENT_SECRET\"}]")
            .Write("api.kscript", Api);
        app.Write("kscript.json", "{\"name\": \"app\", \"http\": {\"auth\": {\"sign_in_with\": {\"issuer\": \"" + provider.Url + "\", \"client_id\": \"app\", \"secret_env\": \"KSCRIPT_TEST_CLIENT_SECRET\", \"redirect_uri\": \"" + app.Url + "/callback\"}}}}")
            .Write("routes.kscript", """
                import KScript.Http
                import KScript.Auth

                fn go() {
                  return @redirect(@sign_in_with('/done'))
                }

                fn callback() {
                  return @signed_in_with()
                }

                Routes {
                  Get(path: /go, to: @go)
                  Get(path: /callback, to: @callback)
                }
                """);
        await provider.StartAsync();
        await app.StartAsync();
        var email = Email();
        // Signing up leaves provider.Client holding a provider session, which the authorization
        // request below carries.
        await provider.PostJson("/api/signup", "{\"email\":\"" + email + "\",\"password\":\"correct horse battery\"}");
        // Location is read from the /go response itself, so this test depends on the client
        // returning that redirect rather than following it.
        var toProvider = (await app.Client.GetAsync("/go")).Headers.Location!;
        Assert.StartsWith(provider.Url + "/auth?", toProvider.ToString());
        // With the provider session in place, the provider answers straight away with a redirect
        // to the app's callback carrying a code.
        var back = (await provider.Client.GetAsync(toProvider)).Headers.Location!;
        Assert.StartsWith(app.Url + "/callback?code=", back.ToString());
        var outcome = await app.Client.GetStringAsync(back);
        // return_to echoes the '/done' path given to @sign_in_with.
        Assert.Contains("\"status\":\"signed_in\"", outcome);
        Assert.Contains("\"return_to\":\"/done\"", outcome);
        // The code was used up: the same callback again is refused.
        Assert.DoesNotContain("signed_in", await app.Client.GetStringAsync(back));
    }

    // The passkey authenticator stand-in (stubs/passkey_authenticator.py) answers the server's options as a device would.
    private static string Authenticator(string action, string origin, string keyfile, string options)
    {
        // Both input and output are redirected: the options go in through stdin and the
        // authenticator's answer comes back on stdout.
        var run = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // ArgumentList passes each value as one argument, so paths with spaces need no quoting.
        foreach (var arg in new[] { Path.Combine(ToolsTests.Stubs, "passkey_authenticator.py"), action, origin, keyfile }) run.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(run)!;
        process.StandardInput.Write(options);
        // Closing stdin marks the end of the options for the script.
        process.StandardInput.Close();
        // The output is read to the end before WaitForExit, so a full output pipe cannot block the
        // wait.
        var answer = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return answer;
    }

    [Fact]
    public async Task PasskeySignsUpAndSignsInAgain()
    {
        await using var site = new ServedSite();
        // The origin uses the port before the site starts; the config's passkey_origin and every
        // Origin header sent below must match it.
        var origin = "http://localhost:" + site.Port;
        site.Write("kscript.json", "{\"name\": \"passkeys\", \"http\": {\"auth\": {\"passkey_origin\": \"" + origin + "\", \"passkey_signup\": true}}}").Write("api.kscript", Api);
        await site.StartAsync();
        Task<string> Post(HttpClient client, string path, string json) => PasskeyPost(client, origin, path, json);
        // The same key file is passed to the create and get steps.
        var keyfile = Path.Combine(site.Folder, "device-key.json");
        var created = Authenticator("create", origin, keyfile, await Post(site.Client, "/_ks/passkeys/signup/options", "{\"name\":\"Ada\"}"));
        Assert.Contains("\"ok\":true", await Post(site.Client, "/_ks/passkeys/signup/verify", created));
        // A 200 from /api/me shows the signup verify step signed site.Client in.
        Assert.Equal(HttpStatusCode.OK, (await site.Client.GetAsync("/api/me")).StatusCode);

        // This client starts without a session and keeps cookies, so whatever the options request
        // sets comes back with its verify and /api/me requests.
        using var device = new HttpClient(new HttpClientHandler { UseCookies = true }) { BaseAddress = site.Client.BaseAddress };
        var assertion = Authenticator("get", origin, keyfile, await Post(device, "/_ks/passkeys/login/options", "{}"));
        Assert.Contains("\"ok\":true", await Post(device, "/_ks/passkeys/login/verify", assertion));
        Assert.Equal(HttpStatusCode.OK, (await device.GetAsync("/api/me")).StatusCode);
        // A replayed assertion finds no pending challenge.
        Assert.DoesNotContain("\"ok\":true", await Post(device, "/_ks/passkeys/login/verify", assertion));
    }

    private static async Task<string> PasskeyPost(HttpClient client, string origin, string path, string json)
    {
        // Every passkey request carries the Origin header; the body is returned whatever the
        // status, so callers check its text.
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
        request.Headers.Add("Origin", origin);
        return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>A project with the sign-in kit as kscript make auth writes it, its mail going to the SMTP server given.</summary>
    private static ServedSite KitSite(string mail)
    {
        // The site is not started here, so a caller can run more commands on the folder before
        // StartAsync.
        var site = new ServedSite();
        // http.auth.folder keeps the passkeys and sessions in the project, not in a shop app's folders that outlive the test.
        site.Write("kscript.json", "{\n  \"name\": \"shop\",\n  \"packages\": [\"KScript.Data\"],\n  \"http\": { \"auth\": { \"folder\": \"auth\" } },\n  \"config\": { \"mail\": " + mail + " }\n}\n");
        var output = new StringWriter();
        // The command's output is the failure message, so a failed make shows why.
        Assert.True(KScript.Scaffolding.MakeCommand.Run(["auth", "--dir", site.Folder], output, output) == 0, output.ToString());
        return site;
    }

    /// <summary>Posts a form of the kit's, with the CSRF token the page it stands on gives.</summary>
    private static async Task<HttpResponseMessage> Form(ServedSite site, string page, string action, params (string, string)[] fields)
    {
        // The page is fetched to scrape its hidden _token input, which is posted first with the
        // fields. With no fields, as for /logout, only the token is posted; a page without the
        // input gives an empty token.
        var token = System.Text.RegularExpressions.Regex.Match(await site.Client.GetStringAsync(page), "name=\"_token\" value=\"([^\"]+)\"").Groups[1].Value;
        return await site.Client.PostAsync(action, new FormUrlEncodedContent([new("_token", token), .. fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))]));
    }

    /// <summary>The path of the last link the SMTP server received, out of its quoted-printable body.</summary>
    private static string MailedLink(MailTests.SmtpServer smtp, string subject)
    {
        // Undoes quoted-printable soft line breaks and "=3D", which is enough to rebuild the URL.
        // The last link's path and query is kept so it can be requested through site.Client.
        var printed = smtp.Received(subject).Replace("=\r\n", "").Replace("=\n", "").Replace("=3D", "=");
        return new Uri(System.Text.RegularExpressions.Regex.Matches(printed, @"http://\S+").Last().Value).PathAndQuery;
    }

    [Fact]
    public async Task PasskeyKitOverThePasswordKitSignsPeopleUpByName()
    {
        await using var site = KitSite("{}");
        var origin = "http://localhost:" + site.Port;
        var output = new StringWriter();
        // The passkey kit is made over the password kit already in the folder, before the site
        // starts.
        Assert.True(KScript.Scaffolding.MakeCommand.Run(["auth", "--passkeys", "--api", "--origin", origin, "--force", "--dir", site.Folder], output, output) == 0, output.ToString());
        await site.StartAsync();
        var keyfile = Path.Combine(site.Folder, "device-key.json");
        var created = Authenticator("create", origin, keyfile, await PasskeyPost(site.Client, origin, "/_ks/passkeys/signup/options", "{\"name\":\"Ada\"}"));
        Assert.Contains("\"ok\":true", await PasskeyPost(site.Client, origin, "/_ks/passkeys/signup/verify", created));
        // The name sent to the signup options comes back from /api/me.
        Assert.Contains("\"name\":\"Ada\"", await site.Client.GetStringAsync("/api/me"));
    }

    [Fact]
    public async Task KitMailsAResetLinkThatWorksOnce()
    {
        using var smtp = new MailTests.SmtpServer();
        await using var site = await KitSite(MailTests.Smtp(smtp.Port)).StartAsync();
        var email = Email();
        // Registering signs the visitor in, so they log out before asking for a reset as a guest.
        await Form(site, "/register", "/register", ("email", email), ("password", "correct horse battery"));
        await Form(site, "/account", "/logout");
        Assert.Equal(HttpStatusCode.OK, (await Form(site, "/forgot-password", "/forgot-password", ("email", email))).StatusCode);
        var link = MailedLink(smtp, "Reset your password");
        // The token is the link's path after "/reset-password/" ("/reset-password/abc" gives
        // "abc"), and the form's page is the mailed link itself.
        var reset = (string page) => Form(site, page, "/reset-password", ("token", link["/reset-password/".Length..]), ("password", "another horse battery"));
        // A working reset redirects to /login. Reusing the token then gives 422, the old password
        // now fails, and the new one redirects to /account.
        Assert.Equal("/login", (await reset(link)).Headers.Location!.ToString());
        Assert.Equal((HttpStatusCode)422, (await reset(link)).StatusCode);
        Assert.Equal((HttpStatusCode)422, (await Form(site, "/login", "/login", ("email", email), ("password", "correct horse battery"))).StatusCode);
        Assert.Equal("/account", (await Form(site, "/login", "/login", ("email", email), ("password", "another horse battery"))).Headers.Location!.ToString());
    }

    [Fact]
    public async Task KitMailsAVerificationLinkThatWorksOnce()
    {
        using var smtp = new MailTests.SmtpServer();
        await using var site = await KitSite(MailTests.Smtp(smtp.Port)).StartAsync();
        await Form(site, "/register", "/register", ("email", Email()), ("password", "correct horse battery"));
        // Until the address is verified, the account page links to /verify-email.
        Assert.Contains("/verify-email", await site.Client.GetStringAsync("/account"));
        var link = MailedLink(smtp, "Verify your email address");
        Assert.Equal(HttpStatusCode.OK, (await site.Client.GetAsync(link)).StatusCode);
        // The link works once; a second visit answers 410 Gone.
        Assert.Equal(HttpStatusCode.Gone, (await site.Client.GetAsync(link)).StatusCode);
        // Putting a 0 after "signature=" alters the signature, and the link is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Client.GetAsync(link.Replace("signature=", "signature=0"))).StatusCode);
        Assert.DoesNotContain("/verify-email", await site.Client.GetStringAsync("/account"));
    }
}
