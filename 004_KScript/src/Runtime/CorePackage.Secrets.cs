/*
 * Registers @encrypt and @decrypt, which pass their argument straight to AppSecret, along with a
 * script example for each.
 */
using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
    private static void RegisterSecrets(PackageBuilder p)
    {
        p.Command("encrypt", "value", "Encrypts a value (text, a number, a map or a list) with the app's secret, KSCRIPT_SECRET, so only the app can read it: a third party's token kept in the database, say. The text is URL-safe. @decrypt() gives the value back.", "string",
            c => AppSecret.Encrypt(c.Arg(0)));
        // The argument is read as text, and AppSecret.Decrypt gives back the value, which can be a
        // map or list, so the command returns any.
        p.Command("decrypt", "text", "The value @encrypt() was given. Text that was changed, or encrypted with another KSCRIPT_SECRET, is a Format error.", "any",
            c => AppSecret.Decrypt(c.Str(0)));
        p.Examples(new[]
        {
            ("@encrypt", "<let name=\"secret\" value=\"@encrypt({ token: 'abc' })\" />\n<echo>{ @decrypt($secret).token }</echo>"),
            ("@decrypt", "<echo>{ @decrypt(@encrypt('hello')) }</echo>"),
        });
    }
}
