extern alias setup;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BudgetStudio;
using Xunit;

public class InstallerTests : Harness {
    static int Count(byte[] data, byte[] marker) { System.Text.Encoding bytes = System.Text.Encoding.GetEncoding(28591); return System.Text.RegularExpressions.Regex.Matches(bytes.GetString(data), System.Text.RegularExpressions.Regex.Escape(bytes.GetString(marker))).Count; }

    [Fact] public void TheBuiltApplicationIsThePublisherTemplate() {
        Assert.StartsWith("Deze versie is een uitgeverssjabloon.", Assert.Throws<InvalidDataException>(() => Licensing.ReadPublic()).Message);
        Assert.Equal((null, false), (PolarSettings.Read().OrganizationId, PolarSettings.Read().Ready));
        Assert.False(Activation.TryExisting());
        Assert.StartsWith("Budget Studio: Deze versie is een uitgeverssjabloon.", Modal(() => Assert.False(Activation.Allow()), Ok).Single());
        byte[] application = setup::BudgetStudio.Setup.Payload();
        Assert.Equal(File.ReadAllBytes(typeof(Licensing).Assembly.Location), application);
        Assert.Equal((1, 1), (Count(application, Licensing.Marker), Count(application, PolarSettings.Marker)));
    }

    [Fact] public void InstallCopiesTheApplicationAndKeepsThePreviousCustomerKey() {
        string installed = Path.Combine(Program.InstallPath, "Budget Studio.exe");
        byte[] key;
        using (var rsa = Licensing.Rsa()) key = Licensing.Public(rsa);
        Directory.CreateDirectory(Program.InstallPath);
        File.WriteAllBytes(installed, Licensing.Marker.Concat(key).ToArray());
        try {
            List<string> seen = Modal(() => setup::BudgetStudio.Setup.Main(), f => { Press(f, "Installeren"); f.Close(); }, Ok);
            // Mono has no COM, so the shortcut step after the copy ends in a message.
            Assert.Equal(("Budget Studio installeren", "Installeren: "), (seen[0], seen[1].Substring(0, 13)));
            byte[] copy = File.ReadAllBytes(installed);
            Assert.Equal(key, Licensing.FindCustomerPublic(copy));
            Assert.Equal(setup::BudgetStudio.Setup.Payload().Length, copy.Length);
        } finally { File.Delete(installed); }
    }

    [Fact] public void UninstallRunsOnlyFromTheInstalledFolder() {
        List<string> seen = Modal(() => Program.Main(new[] { "--uninstall" }), Yes, Ok);
        Assert.Equal(new[] { "Budget Studio verwijderen: Budget Studio verwijderen?\n\nJe begrotingen, reservekopieën en activatie blijven bewaard.", "Budget Studio: Verwijderen kan alleen vanuit de geïnstalleerde versie." }, seen);
    }
}
