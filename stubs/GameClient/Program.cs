// STAND-IN for the game client main.exe, which is not rebuilt here. The launcher starts it (Mono
// runs it): it appends one line to main.log in its working folder with its arguments,
// MUGUARD_LAUNCHER, the login carried by MUGUARD_AUTO_LOGIN (never the password) and
// MUGUARD_LAUNCH_TOKEN, then shows a window that stays open until it is closed.
using System.Security.Cryptography;
using System.Text;

var autoLogin = Environment.GetEnvironmentVariable("MUGUARD_AUTO_LOGIN");
string? login = null;
if (autoLogin is not null)
{
    // The launcher protects "login\npassword" for this user with its auto-login entropy.
    var sealedLogin = ProtectedData.Unprotect(
        Convert.FromBase64String(autoLogin), Encoding.UTF8.GetBytes("MuGuard.AutoLogin"), DataProtectionScope.CurrentUser);
    login = Encoding.UTF8.GetString(sealedLogin).Split('\n')[0];
}

var line = $"{DateTime.Now:s} args=[{string.Join(" ", args)}] launcher={Environment.GetEnvironmentVariable("MUGUARD_LAUNCHER")} "
    + $"login={login ?? "-"} token={Environment.GetEnvironmentVariable("MUGUARD_LAUNCH_TOKEN") ?? "-"}";
File.AppendAllText("main.log", line + Environment.NewLine);

var form = new Form { Text = "Realm of Embers (stand-in game client)", ClientSize = new System.Drawing.Size(480, 120) };
form.Controls.Add(new Label { Text = line, Dock = DockStyle.Fill });
Application.Run(form);
