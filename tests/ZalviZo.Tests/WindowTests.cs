/*
 * Drives the host's main window and dialogs in-process. Host.Do runs an action on the UI thread
 * and returns its result, and Host.Field reads a named private control. Clicks that open a modal
 * dialog are sent with Host.Post rather than Host.Do, and the dialog is then taken with Host.Open.
 * Tests check both the live Program.Cfg and what HostSettings.Load reads back.
 */
using Microsoft.Win32;

namespace ZalviZo.Tests;

/// <summary>The host window's screens, driven in-process on the UI thread.</summary>
public class WindowTests
{
    public WindowTests() => Host.Reset();

    [Fact]
    public void MainWindow_ShowsIdAndPassword_AndRenewChangesIt()
    {
        var ui = Host.Ui;
        // The id label groups the nine digits in threes; the password label inserts one space
        // after the third character.
        Assert.Equal("123 456 789", Host.Do(() => Host.Field<Label>(ui, "lblId").Text));
        Host.Until(() => Host.Do(() => Host.Field<Label>(ui, "lblPass").Text) == Program.Password.Insert(3, " "));
        var old = Program.Password;
        Host.Do(() => Host.Click(Host.Field<LinkLabel>(ui, "lnkRenew")));
        Assert.NotEqual(old, Program.Password);
        Assert.Equal(Program.Password.Insert(3, " "), Host.Do(() => Host.Field<Label>(ui, "lblPass").Text));
    }

    [Fact]
    public void Toggles_AllowAndAutostart_ApplyAndSaveTheirSetting()
    {
        var ui = Host.Ui;
        Host.Do(() => Host.Click(Host.Field<Toggle>(ui, "tgAllow")));
        Assert.False(Program.Cfg.AllowRemote);
        // Turning remote access off shows the idleOff status and is saved at once.
        Assert.Equal(L.T("idleOff"), Host.Do(() => Host.Field<Label>(ui, "lblStatus").Text));
        Assert.False(HostSettings.Load().AllowRemote);
        // The once-a-second refresh sets On again; that must not count as a click.
        Thread.Sleep(1200);
        Assert.False(Program.Cfg.AllowRemote);

        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var auto = Host.Field<Toggle>(ui, "tgAuto");
        Host.Do(() => Host.Click(auto));
        Assert.True(HostSettings.Load().AutoStart);
        // Autostart adds a ZalviZo value under the current user's Run key, ending in the quoted
        // exe path and --hidden. A second click deletes the value.
        using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.EndsWith("ZalviZoHost.exe\" --hidden", (string)k!.GetValue("ZalviZo")!);
        Host.Do(() => Host.Click(auto));
        using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k!.GetValue("ZalviZo"));
    }

    [Fact]
    public void Unattended_NeedsAFixedPasswordOfEightCharactersTypedTwice()
    {
        var ui = Host.Ui;
        var tg = Host.Field<Toggle>(ui, "tgUnatt");
        // The click opens the modal FixedPassForm, so it is posted instead of run with Host.Do.
        Host.Post(() => Host.Click(tg));
        var f = Host.Open<FixedPassForm>();
        // Mono may still be entering the modal loop when the form first shows, so the click is repeated until it closes.
        Host.Until(() => { Host.Do(() => f.CancelButton!.PerformClick()); return !Host.Do(() => f.Visible); });
        Assert.False(Host.Do(() => tg.On));
        Assert.False(Program.Cfg.Unattended);

        // A trusted entry is planted so the test can check that setting a fixed password empties
        // the trusted list.
        Program.Cfg.Trusted.Add(new TrustEntry { Hash = new string('a', 64) });
        Host.Post(() => Host.Click(tg));
        f = Host.Open<FixedPassForm>();
        // Try fills the two text boxes in order, presses the accept button and returns the msg
        // label's text.
        string Try(string a, string b) => Host.Do(() =>
        {
            var boxes = f.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = a; boxes[1].Text = b;
            ((Button)f.AcceptButton!).PerformClick();
            return Host.Field<Label>(f, "msg").Text;
        });
        // Seven characters is below the eight-character minimum. Two different nine-character
        // passwords give the ≠ message.
        Assert.Equal(L.T("tooShort"), Try("short12", "short12"));
        Assert.Equal("≠", Try("password1", "password2"));
        Thread.Sleep(1200);   // the once-a-second refresh runs while the dialog is open
        Try("password1", "password1");
        Host.Until(() => Program.Cfg.Unattended);
        Assert.True(Host.Do(() => tg.On));
        // The stored hash is Hash of the device id and the password, the same value the trust rule
        // test sets directly.
        Assert.Equal(HostSettings.Hash("123456789", "password1"), Program.Cfg.FixedHash);
        Assert.Empty(Program.Cfg.Trusted);
        Assert.Equal(Program.Cfg.FixedHash, HostSettings.Load().FixedHash);
    }

    [Fact]
    public void Consent_AnswersYesOrNo_ByClick()
    {
        foreach (var (button, result) in new[] { ("yes", "yes"), ("no", "no") })
        {
            // AskConsent returns a task whose result is the answer; a click gives the button's
            // name.
            var t = Host.Ui.AskConsent("Ana", "web", "10.0.0.7");
            var f = Host.Open<ConsentForm>();
            Host.Do(() => Host.Click(Host.Pill(f, L.T(button))));
            Assert.True(t.Wait(5000));
            Assert.Equal(result, t.Result);
        }
    }

    [Fact]
    public void Consent_WithoutAnAnswer_TimesOutAfter30Seconds()
    {
        var t = Host.Ui.AskConsent("Ana", "", "10.0.0.7");
        // Unfinished at 25 s but finished by 35 s brackets the 30 s timeout, whose result is
        // timeout.
        Assert.False(t.Wait(25000));
        Assert.True(t.Wait(10000));
        Assert.Equal("timeout", t.Result);
    }

    [Fact]
    public void History_ListsNewestFirst()
    {
        History.Add("Old", "pc", "10.0.0.1", 125.5, "kick");
        // The pause keeps the two entries' times apart, so the newest-first order is well defined.
        Thread.Sleep(20);
        History.Add("New", "", "10.0.0.2", 0, "badpass");
        var rows = Host.Do(() =>
        {
            using var f = new HistoryForm();
            return f.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray();
        });
        // The first column is left out. Device and IP share a column, so an empty device leaves a
        // leading space. A duration of 0 shows as a dash, and 125.5 as 2 h 5 min.
        Assert.Equal(new[] { "New", " 10.0.0.2", "—", L.T("r_badpass") }, rows[0].Skip(1));
        Assert.Equal(new[] { "Old", "pc 10.0.0.1", "2 h 5 min", L.T("r_kick") }, rows[1].Skip(1));
    }

    [Fact]
    public void TrustedDevices_ListAndRevoke()
    {
        Program.Cfg.FixedHash = HostSettings.Hash("123456789", "password1");
        foreach (var n in new[] { "A", "B", "C" }) Trust.Issue(n, "pc", "10.0.0.1");
        // Posted because the click opens TrustForm, which is then taken with Host.Open.
        Host.Post(() => Host.Click(Host.Field<LinkLabel>(Host.Ui, "lnkTrust")));
        var f = Host.Open<TrustForm>();
        var lv = Host.Do(() => f.Controls.OfType<ListView>().Single());
        Assert.Equal(3, Host.Do(() => lv.Items.Count));
        Host.Do(() =>
        {
            lv.Items.Cast<ListViewItem>().First(i => i.Text == "B").Selected = true;
            f.Controls.OfType<Button>().First(b => b.Text == L.T("revoke")).PerformClick();
        });
        Assert.Equal(new[] { "A", "C" }, Host.Do(() => lv.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(x => x).ToArray()));
        Assert.Equal(2, HostSettings.Load().Trusted.Count);
        Host.Do(() => f.Controls.OfType<Button>().First(b => b.Text == L.T("revokeAll")).PerformClick());
        Assert.Equal(0, Host.Do(() => lv.Items.Count));
        Assert.Empty(Program.Cfg.Trusted);
        Host.Do(() => f.Close());
    }

    [Fact]
    public void Language_CyclesZhEsEn_AndIsSaved()
    {
        // Starting from zh, each click on the language link moves to the next of es, en, zh, saves
        // it and retranslates the title.
        Host.Do(() => L.Init("zh"));
        var lnk = Host.Field<LinkLabel>(Host.Ui, "lnkLang");
        var title = Host.Field<Label>(Host.Ui, "lblTitle");
        foreach (var (lang, text) in new[] { ("es", "ZalviZo Asistencia remota"), ("en", "ZalviZo Remote Assist"), ("zh", "ZalviZo 远程协助") })
        {
            Host.Do(() => Host.Click(lnk));
            Assert.Equal(lang, HostSettings.Load().Lang);
            Assert.Equal(text, Host.Do(() => title.Text));
        }
    }
}
