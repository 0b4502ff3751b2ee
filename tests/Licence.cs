using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BudgetStudio;
using Xunit;

public class LicenseAccessTests {
    [Fact] public void GrantsAreCappedAndLockingStopsWriting() {
        double now = 100;
        LicenseAccess access = new LicenseAccess(() => now);
        Assert.True(access.CanWrite);
        access.Enabled = true;
        Assert.False(access.CanWrite);
        access.Grant(3600); now = 399;
        Assert.True(access.CanWrite);
        now = 401;
        Assert.False(access.CanWrite);
        access.Grant(-5);
        Assert.False(access.CanWrite);
        access.GrantPermanent();
        Assert.True(access.CanWrite);
        access.Lock("Proef verlopen.");
        Assert.Equal((false, false), (access.CanWrite, access.Permanent));
        Assert.Equal("Alleen lezen: Proef verlopen. Je kunt je gegevens blijven bekijken en exporteren.", Assert.Throws<InvalidOperationException>(() => access.RequireWrite()).Message);
    }
}

public class LicensingTests {
    const string Device = "0123456789ABCDEF0123456789ABCDEF";
    static string Sign(RSACryptoServiceProvider rsa, string payload) { byte[] p = Encoding.UTF8.GetBytes(payload); return "BS1-" + Licensing.Encode(p) + "." + Licensing.Encode(rsa.SignData(p, CryptoConfig.MapNameToOID("SHA256"))); }

    [Fact] public void PayloadChecksDeviceAndName() {
        Assert.Throws<ArgumentException>(() => Licensing.Payload(Device.ToLowerInvariant(), "Jan"));
        Assert.Throws<ArgumentException>(() => Licensing.Payload(Device, "Jan\nExtra"));
        Assert.Throws<ArgumentException>(() => Licensing.Payload(Device, new string('a', 101)));
        string[] fields = Licensing.Payload(Device, "Jan").Split('\n');
        Assert.Equal(("BudgetStudio.Desktop.1", "1", Device, 32, "Jan"), (fields[0], fields[1], fields[2], fields[3].Length, fields[4]));
    }

    [Fact] public void AnIssuedKeyVerifiesOnlyForItsDevicePayloadAndProduct() {
        using (RSACryptoServiceProvider rsa = Licensing.Rsa(), other = Licensing.Rsa()) {
            byte[] key = Licensing.Public(rsa);
            string code = Licensing.Issue(rsa, Device, "Jan de Vries"), owner;
            Assert.True(Licensing.Verify(key, Device, "  " + code + "\n", out owner));
            Assert.Equal("Jan de Vries", owner);
            Assert.False(Licensing.Verify(key, "F" + Device.Substring(1), code, out owner));
            Assert.False(Licensing.Verify(Licensing.Public(other), Device, code, out owner));
            string[] parts = code.Substring(4).Split('.');
            Assert.False(Licensing.Verify(key, Device, "BS1-" + Licensing.Encode(Encoding.UTF8.GetBytes(Licensing.Payload(Device, "Piet"))) + "." + parts[1], out owner));
            Assert.False(Licensing.Verify(key, Device, Sign(rsa, "Ander.Product\n1\n" + Device + "\n" + Guid.NewGuid().ToString("N") + "\nJan"), out owner));
            Assert.True(Licensing.Verify(key, Device, Sign(rsa, "BudgetStudio.Desktop.1\n1\n" + Device + "\n" + Guid.NewGuid().ToString("N") + "\nJan"), out owner));
        }
    }

    static byte[] Build(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
    [Fact] public void TheCustomerKeyIsFoundAndCarriedIntoANewBuild() {
        byte[] key, empty = new byte[Licensing.ModulusLength + Licensing.ExponentLength], junk = Encoding.ASCII.GetBytes("MZ....");
        using (RSACryptoServiceProvider rsa = Licensing.Rsa()) key = Licensing.Public(rsa);
        Assert.Null(Licensing.FindCustomerPublic(Build(junk, Licensing.Marker, empty, junk)));
        byte[] previous = Build(junk, Licensing.Marker, key, junk);
        Assert.Equal(key, Licensing.FindCustomerPublic(previous));
        Assert.Equal("Meer dan één oude uitgeverssleutel gevonden.", Assert.Throws<InvalidDataException>(() => Licensing.FindCustomerPublic(Build(previous, previous))).Message);
        byte[] target = Build(junk, Licensing.Marker, empty, junk);
        Licensing.PreserveCustomerPublic(target, previous);
        Assert.Equal(previous, target);
        byte[] untouched = Build(junk, Licensing.Marker, empty);
        Licensing.PreserveCustomerPublic(untouched, junk);
        Assert.Null(Licensing.FindCustomerPublic(untouched));
        Assert.Equal("Meer dan één nieuw sleutelvak gevonden.", Assert.Throws<InvalidDataException>(() => Licensing.PreserveCustomerPublic(Build(Licensing.Marker, empty, Licensing.Marker, empty), previous)).Message);
        Assert.Equal("Het nieuwe sleutelvak ontbreekt.", Assert.Throws<InvalidDataException>(() => Licensing.PreserveCustomerPublic(Build(junk, empty), previous)).Message);
    }
}

public class PolarSettingsTests {
    internal static PolarSettings Valid() { return new PolarSettings { OrganizationId = Guid.NewGuid().ToString(), BenefitId = Guid.NewGuid().ToString(), CheckoutUrl = "https://sandbox-buy.polar.sh/polar_cl_abc", PortalUrl = "https://sandbox.polar.sh/studio/portal", Sandbox = true }; }
    static string Refusal(PolarSettings s) { return Assert.Throws<InvalidDataException>(() => s.Validate()).Message; }

    [Fact] public void ValidateAndSafeUrlAcceptOnlyPolarHttpsLinks() {
        PolarSettings s = Valid();
        s.Validate();
        s.Sandbox = false;
        Assert.Equal("De betaallink en de gekozen test- of productieomgeving komen niet overeen.", Refusal(s));
        s.CheckoutUrl = "https://buy.polar.sh/polar_cl_abc"; s.Validate();
        s.YearBenefitId = s.BenefitId;
        Assert.Equal("Ongeldig jaarlicentierecht.", Refusal(s));
        s.YearBenefitId = null; s.OrganizationId = Guid.Empty.ToString();
        Assert.Equal("De Polar-organisatie en het licentierecht zijn nog niet ingesteld.", Refusal(s));
        Assert.True(PolarSettings.SafeUrl("https://polar.sh/studio/portal", false));
        foreach (string bad in new[] { "http://polar.sh/x", "https://polar.sh:8443/x", "https://polar.sh/x#top", "https://jan@polar.sh/x", "https://polar.example/x" }) Assert.False(PolarSettings.SafeUrl(bad, false), bad);
        Assert.False(PolarSettings.SafeUrl("https://buy.polar.sh/checkout", true));
        Assert.False(PolarSettings.SafeUrl("https://polar.sh/polar_cl_abc", true));
    }

    [Fact] public void ThePublisherSavesCheckedSettingsAndReadsThemBack() {
        string file = Path.Combine(Licensing.Local, "Uitgever", "polar-settings.json");
        PolarSettings s = Valid();
        string[] values = { s.OrganizationId, s.BenefitId, "https://buy.polar.sh/polar_cl_abc", "" };
        Action<System.Windows.Forms.Form> fill = f => { var boxes = f.Controls.OfType<System.Windows.Forms.TextBox>().ToArray(); for (int i = 0; i < 4; i++) boxes[i].Text = values[i]; f.Controls.OfType<System.Windows.Forms.CheckBox>().Single().Checked = true; Harness.Press(f, "Opslaan"); };
        try {
            List<string> seen = Harness.Modal(() => PolarSettings.ConfigurePublisher(null), f => { fill(f); values[2] = s.CheckoutUrl; fill(f); }, Harness.Ok);
            Assert.Equal("Polar-instellingen: De betaallink en de gekozen test- of productieomgeving komen niet overeen.", seen[1]);
            PolarSettings saved = PolarSettings.PublisherRead();
            Assert.Equal((s.OrganizationId, s.BenefitId, s.CheckoutUrl, true), (saved.OrganizationId, saved.BenefitId, saved.CheckoutUrl, saved.Sandbox));
        } finally { File.Delete(file); }
    }

    [Fact] public void PatchWritesTheSettingsIntoTheOneSlot() {
        byte[] slot = new byte[PolarSettings.SlotLength], junk = Encoding.ASCII.GetBytes("MZ..");
        byte[] template = junk.Concat(PolarSettings.Marker).Concat(Enumerable.Repeat((byte)7, PolarSettings.SlotLength)).Concat(junk).ToArray();
        PolarSettings s = Valid();
        PolarSettings.Patch(template, s);
        string json = Encoding.UTF8.GetString(template, junk.Length + PolarSettings.Marker.Length, PolarSettings.SlotLength).TrimEnd('\0');
        Assert.Equal(s.Binding, DataStore.Serializer().Deserialize<PolarSettings>(json).Binding);
        Assert.Equal(junk, template.Skip(template.Length - junk.Length));
        Assert.Equal("Meer dan één Polar-configuratie gevonden.", Assert.Throws<InvalidDataException>(() => PolarSettings.Patch(template.Concat(template).ToArray(), s)).Message);
        Assert.Equal("Het Polar-configuratievak ontbreekt.", Assert.Throws<InvalidDataException>(() => PolarSettings.Patch(slot, s)).Message);
        s.PortalUrl = "https://polar.sh/" + new string('p', 5000); s.Sandbox = false; s.CheckoutUrl = "https://buy.polar.sh/polar_cl_abc";
        Assert.Equal("De Polar-instellingen zijn te lang.", Assert.Throws<InvalidDataException>(() => PolarSettings.Patch(template, s)).Message);
    }
}

/// <summary>
/// Polar as the tests answer it; each call is recorded.
/// </summary>
sealed class TestPolar : IPolarTransport {
    public readonly List<string> Calls = new List<string>();
    public Func<string, PolarReply> Answer;
    public Task<PolarReply> Post(string action, Dictionary<string, object> body) { Calls.Add(action); return Task.FromResult(Answer(action)); }
}

public class PolarLicensesTests : IDisposable {
    const string Device = "0123456789abcdef0123456789abcdef";
    readonly string file = Path.Combine(Path.GetTempPath(), "polar-" + Guid.NewGuid().ToString("N") + ".dpapi");
    readonly PolarSettings settings = PolarSettingsTests.Valid();
    readonly TestPolar polar = new TestPolar();
    readonly PolarStateStore store;
    readonly LicenseAccess access = new LicenseAccess { Enabled = true };
    readonly PolarLicenses licenses;
    readonly string activation = Guid.NewGuid().ToString();
    public PolarLicensesTests() { store = new PolarStateStore(file); licenses = new PolarLicenses(settings, polar, store, Device, access); }
    public void Dispose() { File.Delete(file); }

    Dictionary<string, object> Licence(string benefit = null, string expires = null) {
        return new Dictionary<string, object> { { "status", "granted" }, { "organization_id", settings.OrganizationId }, { "benefit_id", benefit ?? settings.BenefitId }, { "limit_activations", 1 }, { "activation", new Dictionary<string, object> { { "id", activation } } }, { "expires_at", expires } };
    }
    PolarReply Granted(string action, Dictionary<string, object> licence) {
        if (action == "activate") return new PolarReply { Status = 200, Data = new Dictionary<string, object> { { "id", activation }, { "license_key", licence } }, ServerUtc = DateTimeOffset.UtcNow };
        return new PolarReply { Status = action == "deactivate" ? 204 : 200, Data = licence, ServerUtc = DateTimeOffset.UtcNow };
    }
    async Task<string> Refused(Func<string, PolarReply> answer) {
        polar.Answer = answer;
        string message = (await Assert.ThrowsAsync<InvalidOperationException>(() => licenses.Activate("POLAR-KEY-1234"))).Message;
        Assert.Equal((false, message), (access.CanWrite, access.Message));
        return message;
    }

    [Fact] public async Task ActivationGrantsAndIsStoredForThisDevice() {
        polar.Answer = a => Granted(a, Licence());
        await licenses.Activate(" POLAR-KEY-1234 ");
        Assert.True(access.CanWrite);
        Assert.Equal(new[] { "activate", "validate" }, polar.Calls);
        PolarState state = store.Load();
        Assert.Equal(("POLAR-KEY-1234", activation, Device, settings.Binding), (state.Key, state.ActivationId, state.Device, state.Binding));
        access.Lock("opnieuw");
        await licenses.Refresh();
        Assert.True(access.CanWrite);
    }

    [Fact] public async Task RefusalsLockWithTheirMessages() {
        Assert.Equal("De licentie geeft geen toegang meer, is ongeldig of hoort bij een ander product. Controleer je abonnement in Polar.", await Refused(a => new PolarReply { Status = 404 }));
        Assert.Equal("Activeren is niet mogelijk. Controleer je abonnement en maak zo nodig de vorige computer vrij in Polar.", await Refused(a => new PolarReply { Status = 403 }));
        Assert.Equal("Polar krijgt te veel verzoeken. Probeer het over enkele minuten opnieuw.", await Refused(a => new PolarReply { Status = 429 }));
        Assert.Equal("De licentie is verlopen.", await Refused(a => Granted(a, Licence(expires: DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o")))));
        Assert.Equal("Deze sleutel geeft geen toegang tot Budget Studio.", await Refused(a => Granted(a, Licence(benefit: Guid.NewGuid().ToString()))));
        Assert.Null(store.Load());
        Assert.Equal("deactivate", polar.Calls.Last());
    }

    [Fact] public async Task RefreshLocksWithoutStateOrForAnotherDevice() {
        polar.Answer = a => Granted(a, Licence());
        access.Grant(300);
        await licenses.Refresh();
        Assert.Equal((false, "Start je proefperiode of voer je Polar-licentiesleutel in."), (access.CanWrite, access.Message));
        store.Save(new PolarState { Binding = settings.Binding, Device = "another", Key = "POLAR-KEY-1234", ActivationId = activation });
        await licenses.Refresh();
        Assert.Equal((false, "Deze activatie hoort bij een andere computer of Polar-omgeving."), (access.CanWrite, access.Message));
        Assert.Empty(polar.Calls);
    }

    [Fact] public async Task DeactivateAndForgetLocalClearTheStoredState() {
        polar.Answer = a => Granted(a, Licence());
        await licenses.Activate("POLAR-KEY-1234");
        await licenses.Deactivate();
        Assert.Equal((null, false, "deactivate"), (store.Load(), access.CanWrite, polar.Calls.Last()));
        await licenses.Activate("POLAR-KEY-1234");
        await licenses.ForgetLocal();
        Assert.Equal((null, false, "validate"), (store.Load(), access.CanWrite, polar.Calls.Last()));
    }
}

public class PolarStateStoreTests {
    [Fact] public void StateRoundTripsProtectedAndOversizedFilesAreRefused() {
        string file = Path.Combine(Path.GetTempPath(), "polar-" + Guid.NewGuid().ToString("N") + ".dpapi");
        PolarStateStore store = new PolarStateStore(file);
        store.Save(new PolarState { Binding = "b", Device = "d", Key = "POLAR-KEY-1234", ActivationId = "a" });
        Assert.DoesNotContain("POLAR-KEY-1234", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("POLAR-KEY-1234", store.Load().Key);
        File.WriteAllBytes(file, new byte[40000]);
        Assert.Equal("Ongeldige opgeslagen activatie.", Assert.Throws<InvalidDataException>(() => store.Load()).Message);
        store.Clear();
        Assert.Null(store.Load());
    }
}
