using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OBSWebsocketDotNet;

namespace OBSController.Tests;

/// <summary>Reaches the program's private members the way its own handlers are reached.</summary>
public static class Priv
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static T Get<T>(object target, string name)
    {
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        for (var t = type; t != null; t = t.BaseType)
        {
            var field = t.GetField(name, All);
            if (field != null) return (T)field.GetValue(instance);
            var property = t.GetProperty(name, All);
            if (property != null) return (T)property.GetValue(instance);
        }
        throw new MissingMemberException(type.Name, name);
    }

    public static void Set(object target, string name, object value)
    {
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        var field = type.GetField(name, All);
        if (field != null) field.SetValue(instance, value);
        else type.GetProperty(name, All).SetValue(instance, value);
    }

    /// <summary>Types into a text box of a form.</summary>
    public static void Type(Form form, string box, string text) => Get<TextBox>(form, box).Text = text;

    /// <summary>Clicks a button of a form once the current message is handled.</summary>
    public static void Click(Form form, string button)
    {
        var b = Get<Button>(form, button);
        form.BeginInvoke(new Action(b.PerformClick));
    }

    public static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    /// <summary>Clicks a menu handler of MainForm (OnStartRecording, OnLogout...).</summary>
    public static object Handler(MainForm form, string name) => Call(form, name, form, EventArgs.Empty);
}

/// <summary>The stand-ins' state and their test-only controls.</summary>
public static class Stubs
{
    public static readonly string State = Environment.GetEnvironmentVariable("STUBS_STATE") ?? "/tmp/cydania-stubs";
    private static readonly HttpClient http = new HttpClient();

    public static void Control(string name, string query = "") =>
        http.GetStringAsync($"https://www.cydania.example/_stand-in/{name}?{query}").GetAwaiter().GetResult();

    public static JObject Db() => JObject.Parse(File.ReadAllText(Path.Combine(State, "state.json")));

    public static string Outbox() => File.Exists(Path.Combine(State, "outbox.txt")) ? File.ReadAllText(Path.Combine(State, "outbox.txt")) : "";

    /// <summary>Waits for a stand-in command to have been asked this.</summary>
    public static void Called(string line)
    {
        for (int i = 0; i < 50 && !Calls().Contains(line); i++) Thread.Sleep(200);
        Assert.Contains(line, Calls());
    }

    public static string Calls() => File.Exists(Path.Combine(State, "calls.log")) ? File.ReadAllText(Path.Combine(State, "calls.log")) : "";

    /// <summary>Last code e-mailed to this address.</summary>
    public static string Code(string email) =>
        Regex.Matches(Outbox(), Regex.Escape(email) + @" \| [^|]+ \| code : (\d{6})").Cast<Match>().Last().Groups[1].Value;

    /// <summary>An account made through the program's own API client.</summary>
    public static string NewAccount(string password = "motdepasse1", string nom = "Martin", string prenom = "Claire")
    {
        string email = NewEmail("compte");
        Assert.True(ApiClient.RegisterAsync(email, password, nom, prenom).GetAwaiter().GetResult().success);
        Assert.True(ApiClient.VerifyRegisterAsync(email, Code(email)).GetAwaiter().GetResult().success);
        return email;
    }

    public static string NewEmail(string who) => $"{who}.{Guid.NewGuid():N}".Substring(0, who.Length + 9) + "@test.example";

    /// <summary>An account made through the program's own API client, saved as "remember me" does.</summary>
    public static string Account(string password = "motdepasse1", string nom = "Martin", string prenom = "Claire")
    {
        string email = NewAccount(password, nom, prenom);
        var user = ApiClient.CheckAuthAsync(email, password).GetAwaiter().GetResult().user;
        SecureStorage.SaveCredentials(new SecureStorage.UserCredentials
        {
            Email = email, Password = password, Nom = nom, Prenom = prenom, Statut = user.statut,
            ExpirationDate = DateTime.Parse(user.expiration_date), LastLoginDate = DateTime.Now, ApiToken = user.api_token
        });
        return email;
    }

    /// <summary>Answers the sign-in dialogs: LoginForm, then the e-mailed code.</summary>
    public static bool SignIn(Form f, string email, string password)
    {
        if (f is LoginForm)
        {
            Priv.Type(f, "txtEmail", email);
            Priv.Type(f, "txtPassword", password);
            Priv.Click(f, "btnLogin");
            return true;
        }
        if (f is Verify2FAForm)
        {
            Priv.Type(f, "txtCode", Code(email));
            Priv.Click(f, "btnVerify");
            return true;
        }
        return false;
    }

    /// <summary>Signs in silently from the saved credentials, as the program does.</summary>
    public static string SignedIn(bool paid = false)
    {
        AuthenticationHelper.Logout();
        string email = Account();
        if (paid) Control("mark_paid", "email=" + Uri.EscapeDataString(email));
        Ui.Do(() => Assert.True(AuthenticationHelper.EnsureAuthenticated(false)));
        return email;
    }

    /// <summary>A user acting on OBS Studio by hand, through a second obs-websocket client.</summary>
    public static JObject Obs(string request, JObject data = null)
    {
        var client = new OBSWebsocket();
        client.Connect("ws://localhost:4455", "OBS_WEBSOCKET_PASSWORD");
        try { return client.SendRequest(request, data); }
        finally { client.Disconnect(); }
    }
}

/// <summary>The program's main form, made and shown on the UI thread as Program.Main does.</summary>
public static class App
{
    /// <summary>ffmpeg.exe beside the test assembly: the process here is the test host.</summary>
    public static MainForm Create() => Ui.Run(() =>
    {
        var form = new MainForm();
        Priv.Set(form, "ffmpegPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"));
        return Task.FromResult(form);
    });

    public static MainForm Start()
    {
        var form = Create();
        string setupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-setup.log");
        DateTime started = DateTime.MinValue;
        Ui.Run(async () =>
        {
            // its own set-up writes the log two seconds at least after the connection
            started = DateTime.Now.AddSeconds(1.5);
            form.Show();
            await Ui.Until(() => Priv.Get<RecordingIndicator>(form, "recordingIndicator") != null, what: "démarrage");
            // as a user would, wait for the capture set-up the connection to OBS starts
            await Ui.Until(() => File.Exists(setupLog) && File.GetLastWriteTime(setupLog) >= started, what: "configuration d'OBS");
        });
        return form;
    }

    public static void Quit(MainForm form)
    {
        if (!form.IsDisposed)
            Ui.Do(() => Priv.Handler(form, "OnExit"), f => Ui.IsMessage(f, "Voulez-vous vraiment quitter") && Ui.Reply(f, DialogResult.Yes));
    }

    public static string BaseDirectory => Path.GetFullPath(@"c:\cydania");
}
