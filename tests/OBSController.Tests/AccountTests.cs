/*
 * Exercises the sign-in, sign-up and account dialogs of the program, plus the firewall setup,
 * against the state held by AuthenticationHelper.CurrentUser and SecureStorage. That state carries
 * over between tests, so each test first sets it with Logout, Forget or a Stubs sign-in. Dialogs
 * are answered from a lambda that matches a form by type or message text and returns true when it
 * acted on it. Steps that must wait for a later message are posted with BeginInvoke so the lambda
 * can return first.
 */
namespace OBSController.Tests;

/// <summary>Jobs 2 and 10 to 17: firewall, sign-in, sign-up, account dialogs, sign-out.</summary>
public class AccountTests
{
    /// <summary>
    /// Only nulls CurrentUser and leaves any saved credentials in place. This lets the next
    /// EnsureAuthenticated call try those credentials without a dialog, as the silent sign-in test
    /// expects.
    /// </summary>
    private static void Forget() => Priv.Set(typeof(AuthenticationHelper), "CurrentUser", null);

    [Fact]
    public void SignInWithEmailedCodeAfterAWrongOne()
    {
        string email = Stubs.NewAccount();
        AuthenticationHelper.Logout();
        Verify2FAForm verify = null;

        Ui.Do(() => Assert.True(AuthenticationHelper.EnsureAuthenticated(false)), f =>
        {
            // The verify == null test means only the first Verify2FAForm gets the wrong code; once
            // it is stored, later forms fall through to the checks below.
            if (f is Verify2FAForm v && verify == null)
            {
                verify = v;
                // Builds a code that is certain to be wrong and still has six digits: 123456
                // becomes 123457, and 999999 wraps through % 1000000 to 0, written 000000.
                Priv.Type(v, "txtCode", ((int.Parse(Stubs.Code(email)) + 1) % 1000000).ToString("D6"));
                Priv.Click(v, "btnVerify");
                return true;
            }
            if (Ui.IsMessage(f, "Tentatives restantes : 2"))
            {
                // The correct attempt is queued on the verify form rather than run here, so the
                // lambda can answer the remaining-attempts message first. It then waits for
                // btnVerify to be enabled again before signing in.
                verify.BeginInvoke(new Action(async () =>
                {
                    await Ui.Until(() => Priv.Get<Button>(verify, "btnVerify").Enabled, what: "bouton Vérifier");
                    Stubs.SignIn(verify, email, "motdepasse1");
                }));
                return Ui.Reply(f, DialogResult.OK);
            }
            return Stubs.SignIn(f, email, "motdepasse1");
        });

        Assert.Equal(email, AuthenticationHelper.CurrentUser.email);
        Assert.True(verify.IsDisposed, "Verify2FAForm fermé sans être libéré");
        // Sign-in must also have saved the email, the typed password and the same api_token that
        // CurrentUser holds.
        var saved = SecureStorage.LoadCredentials();
        Assert.Equal(email, saved.Email);
        Assert.Equal("motdepasse1", saved.Password);
        Assert.Equal(AuthenticationHelper.CurrentUser.api_token, saved.ApiToken);
    }

    [Fact]
    public void SilentSignInThenExpiredAccountRefused()
    {
        string email = Stubs.Account();
        Forget();
        // Only one argument is passed here: with the credentials saved by Stubs.Account,
        // EnsureAuthenticated(false) has to succeed without any dialog.
        Ui.Do(() => Assert.True(AuthenticationHelper.EnsureAuthenticated(false)));
        Assert.Equal(email, AuthenticationHelper.CurrentUser.email);

        // Asks Stubs to expire this account, then forgets the user again so the next call starts
        // from the saved credentials.
        Stubs.Control("expire", "email=" + Uri.EscapeDataString(email));
        Forget();
        var seen = new List<string>();
        Ui.Do(() => Assert.False(AuthenticationHelper.EnsureAuthenticated(true)), f =>
        {
            if (Ui.IsMessage(f, "Compte expiré")) { seen.Add("expiré"); return Ui.Reply(f, DialogResult.OK); }
            if (Ui.IsMessage(f, "Veuillez saisir votre email")) { seen.Add("vide"); return Ui.Reply(f, DialogResult.OK); }
            if (f is LoginForm login)
            {
                // empty fields first, then the expired account, then the form is closed
                Priv.Click(login, "btnLogin");
                login.BeginInvoke(new Action(async () =>
                {
                    await Ui.Until(() => seen.Contains("vide"), what: "refus des champs vides");
                    Priv.Type(login, "txtEmail", email);
                    Priv.Type(login, "txtPassword", "motdepasse1");
                    Priv.Click(login, "btnLogin");
                    // seen covers the whole run, so the count of two includes any expired-account
                    // message shown before the login form opened, not only the one caused by this
                    // click.
                    await Ui.Until(() => seen.Count(s => s == "expiré") == 2, what: "compte expiré");
                    login.Close();
                }));
                return true;
            }
            return false;
        });
        Assert.Null(AuthenticationHelper.CurrentUser);
    }

    [Fact]
    public void SignUpChecksPasswordsThenSignsTheNewAccountIn()
    {
        AuthenticationHelper.Logout();
        string email = Stubs.NewEmail("inscrit");
        bool mismatchShown = false;
        var dialogs = new List<Form>();

        Ui.Do(() => Assert.True(AuthenticationHelper.EnsureAuthenticated(false)), f =>
        {
            // Message boxes are left out by type name so only real dialogs are collected; Distinct
            // in the final check folds repeated appearances of the same dialog.
            if (f.GetType().Name != "MessageBoxForm") dialogs.Add(f);
            if (f is LoginForm) { Priv.Click(f, "btnRegister"); return true; }
            if (f is RegisterForm)
            {
                Priv.Type(f, "txtNom", "Durand");
                Priv.Type(f, "txtPrenom", "Paul");
                Priv.Type(f, "txtEmail", email);
                Priv.Type(f, "txtPassword", "secret-123");
                // The confirmation differs by one character, so the first click must stop at the
                // mismatch message.
                Priv.Type(f, "txtConfirm", "secret-124");
                Priv.Click(f, "btnRegister");
                f.BeginInvoke(new Action(async () =>
                {
                    await Ui.Until(() => mismatchShown, what: "refus des mots de passe différents");
                    // An outbox without the new address shows that no code was sent, so the
                    // mismatch stopped the form before any registration call.
                    Assert.DoesNotContain(email, Stubs.Outbox());
                    Priv.Type(f, "txtConfirm", "secret-123");
                    Priv.Click(f, "btnRegister");
                }));
                return true;
            }
            if (Ui.IsMessage(f, "ne correspondent pas")) { mismatchShown = true; return Ui.Reply(f, DialogResult.OK); }
            return Stubs.SignIn(f, email, "secret-123");
        });

        Assert.Equal(email, AuthenticationHelper.CurrentUser.email);
        Assert.Equal("T", AuthenticationHelper.CurrentUser.statut);
        Assert.Equal("secret-123", SecureStorage.LoadCredentials().Password);
        // a closed dialog left undisposed is finalized later and, under Mono, lays out its owner's
        // already finalized fonts on the finalizer thread, which ends the program
        Assert.Equal(new[] { "LoginForm", "RegisterForm", "Verify2FAForm" }, dialogs.Select(d => d.GetType().Name).Distinct());
        Assert.All(dialogs, d => Assert.True(d.IsDisposed, d.GetType().Name + " fermé sans être libéré"));
    }

    [Fact]
    public void ForgotPasswordOpensTheSitePage()
    {
        AuthenticationHelper.Logout();
        Ui.Do(() => Assert.False(AuthenticationHelper.EnsureAuthenticated(false)), f =>
        {
            if (f is not LoginForm) return false;
            // The link handler is called directly with the form as sender. The close is then
            // posted so the handler finishes first and EnsureAuthenticated returns false.
            Priv.Call(f, "LinkForgotPassword_Click", f, EventArgs.Empty);
            f.BeginInvoke(new Action(f.Close));
            return true;
        });
        Stubs.Called("xdg-open https://cydania.example/mot_de_passe_oublie.php");
    }

    [Fact]
    public void MyAccountShowsTrialStatus()
    {
        string email = Stubs.SignedIn();
        string shown = null;
        var main = App.Create();
        Ui.Do(() => Priv.Handler(main, "OnShowAccount"), f =>
        {
            if (!Ui.IsMessage(f, "Mon compte")) return false;
            shown = Ui.MessageText(f);
            return Ui.Reply(f, DialogResult.OK);
        });
        Assert.Contains($"Email : {email}", shown);
        Assert.Contains("Nom : Martin Claire", shown);
        // The status and the remaining days must sit on consecutive lines joined by a single \n.
        Assert.Contains("Statut : Période d'essai\nJours restants : 14", shown);
        // The expected date is today plus the same 14 days, in dd/MM/yyyy.
        Assert.Contains($"Expiration : {DateTime.Now.AddDays(14):dd/MM/yyyy}", shown);
    }

    [Fact]
    public void ChangePasswordUpdatesServerAndSavedCredentials()
    {
        string email = Stubs.SignedIn();
        var main = App.Create();
        Form dialog = null;
        Ui.Do(() => Priv.Handler(main, "OnChangePassword"), f =>
        {
            if (f is ChangePasswordForm)
            {
                dialog = f;
                Priv.Type(f, "txtCurrent", "motdepasse1");
                Priv.Type(f, "txtNew", "nouveau-mdp");
                Priv.Type(f, "txtConfirm", "nouveau-mdp");
                Priv.Click(f, "btnChange");
                return true;
            }
            return Ui.IsMessage(f, "mot de passe a été modifié") && Ui.Reply(f, DialogResult.OK);
        });
        Assert.True(dialog.IsDisposed, "ChangePasswordForm fermé sans être libéré");
        // The new password must be saved locally and accepted by the server, and the old one
        // refused, so both sides changed.
        Assert.Equal("nouveau-mdp", SecureStorage.LoadCredentials().Password);
        Assert.True(ApiClient.CheckAuthAsync(email, "nouveau-mdp").GetAwaiter().GetResult().success);
        Assert.False(ApiClient.CheckAuthAsync(email, "motdepasse1").GetAwaiter().GetResult().success);
    }

    [Fact]
    public void ChangeAccountSignsInAnother()
    {
        Stubs.SignedIn();
        string other = Stubs.NewAccount("autre-mdp", "Durand", "Paul");
        string shown = null;
        var main = App.Create();
        Ui.Do(() => Priv.Handler(main, "OnChangeAccount"), f =>
        {
            // Yes answers the switch-account question; the remaining forms are signed in with the
            // other account.
            if (Ui.IsMessage(f, "Voulez-vous vous connecter avec un autre compte")) return Ui.Reply(f, DialogResult.Yes);
            if (Ui.IsMessage(f, "Connexion réussie")) { shown = Ui.MessageText(f); return Ui.Reply(f, DialogResult.OK); }
            return Stubs.SignIn(f, other, "autre-mdp");
        });
        // The success text puts the third NewAccount argument before the second.
        Assert.Equal("Connecté en tant que : Paul Durand", shown);
        Assert.Equal(other, SecureStorage.LoadCredentials().Email);
    }

    [Fact]
    public void FeedbackWithAttachmentReachesServer()
    {
        string email = Stubs.SignedIn();
        string file = Path.Combine(Path.GetTempPath(), "capture-probleme.txt");
        File.WriteAllText(file, "journal du problème");
        bool emptyRefused = false;
        var main = App.Create();
        Ui.Run(async () =>
        {
            Priv.Handler(main, "OnFeedback");
            await Ui.Until(() => Ui.Seen.Any(m => m.Contains("Votre message a bien été envoyé")), what: "envoi");
        }, f =>
        {
            if (f is FeedbackForm feedback)
            {
                // The first click has an empty message and must be refused; the filled-in send is
                // queued until that refusal has been answered.
                Priv.Click(f, "btnSend");
                f.BeginInvoke(new Action(async () =>
                {
                    await Ui.Until(() => emptyRefused, what: "refus du message vide");
                    Priv.Type(f, "txtMessage", "L'indicateur reste gris.");
                    feedback.AttachedFiles.Add(file);
                    Priv.Click(f, "btnSend");
                }));
                return true;
            }
            if (Ui.IsMessage(f, "Veuillez saisir un message")) { emptyRefused = true; return Ui.Reply(f, DialogResult.OK); }
            return Ui.IsMessage(f, "Votre message a bien été envoyé") && Ui.Reply(f, DialogResult.OK);
        });
        // The latest feedback record must carry the signed-in email and the message, plus a folder
        // that holds the attachment under its own name with the same text.
        var ticket = Stubs.Db()["feedback"].Last();
        Assert.Equal(email, (string)ticket["email"]);
        Assert.Equal("L'indicateur reste gris.", (string)ticket["message"]);
        Assert.Equal("journal du problème", File.ReadAllText(Path.Combine((string)ticket["folder"], "capture-probleme.txt")));
    }

    [Fact]
    public void SignOutWipesCredentialsAndCloses()
    {
        Stubs.SignedIn();
        var main = App.Start();
        Ui.Do(() => Priv.Handler(main, "OnLogout"), f =>
            (Ui.IsMessage(f, "Êtes-vous sûr") && Ui.Reply(f, DialogResult.Yes)) ||
            (Ui.IsMessage(f, "déconnecté avec succès") && Ui.Reply(f, DialogResult.OK)));
        Assert.Null(AuthenticationHelper.CurrentUser);
        Assert.False(SecureStorage.HasSavedCredentials());
        // The main form may be either disposed or only hidden, but the tray icon must be hidden in
        // both cases.
        Assert.True(main.IsDisposed || !main.Visible);
        Assert.False(Priv.Get<NotifyIcon>(main, "trayIcon").Visible);
    }

    [Fact]
    public void FirewallRuleAddedOnceThenFound()
    {
        // Deleting the recorded rules file makes the first EnsureFirewallAccess call find no rule
        // and add them.
        File.Delete(Path.Combine(Stubs.State, "firewall-rules.txt"));
        // Counts recorded shell calls by prefix. Counts are taken as differences from added
        // because the call log may already hold commands from earlier tests.
        int Count(string what) => Stubs.Calls().Split('\n').Count(l => l.StartsWith("netsh " + what));
        int added = Count("advfirewall firewall add rule");

        Assert.True(FirewallHelper.EnsureFirewallAccess());
        // A call that finds no rule adds two rules, and the next call finds them and adds none.
        // With added = 5, the count goes to 7 and then stays at 7.
        Assert.Equal(added + 2, Count("advfirewall firewall add rule"));
        Assert.True(FirewallHelper.EnsureFirewallAccess());
        Assert.Equal(added + 2, Count("advfirewall firewall add rule"));
        var rules = File.ReadAllLines(Path.Combine(Stubs.State, "firewall-rules.txt"));
        Assert.Equal(2, rules.Length);
        Assert.All(rules, r => Assert.Contains("program=" + Application.ExecutablePath, r));

        // --setup-firewall adds the rules and ends without the main form
        int mainForms = Application.OpenForms.OfType<MainForm>().Count();
        // Main is invoked by reflection with --setup-firewall. It adds two more rules although
        // they already exist (7 to 9 in the example above) and must open no MainForm.
        Ui.Do(() => Priv.Call(typeof(FirewallHelper).Assembly.GetType("OBSController.Program"), "Main", (object)new[] { "--setup-firewall" }));
        Assert.Equal(added + 4, Count("advfirewall firewall add rule"));
        Assert.Equal(mainForms, Application.OpenForms.OfType<MainForm>().Count());
    }
}
