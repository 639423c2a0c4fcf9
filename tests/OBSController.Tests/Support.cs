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
        var type = target.GetType();
        var field = type.GetField(name, All);
        if (field != null) field.SetValue(target, value);
        else type.GetProperty(name, All).SetValue(target, value);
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

    public static string Calls() => File.Exists(Path.Combine(State, "calls.log")) ? File.ReadAllText(Path.Combine(State, "calls.log")) : "";

    /// <summary>Last code e-mailed to this address.</summary>
    public static string Code(string email) =>
        Regex.Matches(Outbox(), Regex.Escape(email) + @" \| [^|]+ \| code : (\d{6})").Cast<Match>().Last().Groups[1].Value;

    public static string NewEmail(string who) => $"{who}.{Guid.NewGuid():N}".Substring(0, who.Length + 9) + "@test.example";

    /// <summary>An account made through the program's own API client, saved as "remember me" does.</summary>
    public static string Account(string password = "motdepasse1", string nom = "Martin", string prenom = "Claire")
    {
        string email = NewEmail("compte");
        Assert.True(ApiClient.RegisterAsync(email, password, nom, prenom).GetAwaiter().GetResult().success);
        var user = ApiClient.VerifyRegisterAsync(email, Code(email)).GetAwaiter().GetResult().user;
        SecureStorage.SaveCredentials(new SecureStorage.UserCredentials
        {
            Email = email, Password = password, Nom = nom, Prenom = prenom, Statut = user.statut,
            ExpirationDate = DateTime.Parse(user.expiration_date), LastLoginDate = DateTime.Now, ApiToken = user.api_token
        });
        return email;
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
