/*
 * Tests NativeLicense.Verify against licences signed at test time with three freshly generated RSA
 * key pairs, then tests the desktop services' refusals through the page. Sign serializes a claim
 * dictionary with Program.Json, signs those exact UTF-8 bytes with SHA-256, and wraps payload and
 * signature in a JSON envelope. Verify is then given the public halves of all three keys, a fixed
 * device id, the current time and a release date. With copies a shared claim set and changes one
 * field, so each case differs from a valid licence by one claim. Each case asserts a returned
 * claim or the start of the InvalidDataException message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WerkCAD;
using Xunit;

/// <summary>
/// NativeLicense.Verify's branches with keys and claims of the tests' own: no licence
/// here is signed with the product's keys.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// The machine id Verify is told it runs on: 64 hex characters, which purchase, subscription
    /// and hobby claims repeat so that the device check passes.
    /// </summary>
    const string Device = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Both values are taken once, when the type is initialised. Release lies ten days back, so an
    /// update window that ended 20 days ago (the updatesUntilUtc case) closes before it, while one
    /// 300 days ahead covers it.
    /// </summary>
    static readonly DateTime Now = DateTime.UtcNow, Release = DateTime.UtcNow.AddDays(-10);
    /// <summary>
    /// Expiry for perpetual licences, in round-trip format with UTC kind.
    /// </summary>
    static readonly string Forever = new DateTime(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc).ToString("o");
    /// <summary>
    /// Verify gets the public XML of all three pairs. Signing the same claims with a different pair
    /// shows which key each licence kind needs: key for subscriptions, online leases and hobby,
    /// owner for owner licences, and purchase for purchases. A wrong one gives the signature
    /// message.
    /// </summary>
    static readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048), owner = new RSACryptoServiceProvider(2048), purchase = new RSACryptoServiceProvider(2048);

    /// <summary>
    /// The "o" format writes an ISO 8601 round-trip string that keeps the UTC kind, so parsed times
    /// compare exactly with Now.
    /// </summary>
    static string O(DateTime time) { return time.ToString("o"); }

    /// <summary>
    /// The signature covers the serialized bytes placed in the payload, not the dictionary, so
    /// Verify must check it against the decoded payload. The issuer is added only when one is
    /// passed, which is why subscription and hobby envelopes have none. The cast accepts only
    /// RSACryptoServiceProvider instances.
    /// </summary>
    static string Sign(RSA signer, Dictionary<string, object> claims, string issuer = null)
    {
        byte[] payload = Encoding.UTF8.GetBytes(Program.Json.Serialize(claims));
        var envelope = new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(((RSACryptoServiceProvider)signer).SignData(payload, "SHA256")) } };
        if (issuer != null) envelope["issuer"] = issuer;
        return Program.Json.Serialize(envelope);
    }

    /// <summary>
    /// Fixes every input except the envelope text, so each assertion varies only the signed claims,
    /// the signing key and the issuer.
    /// </summary>
    LicenseClaims Verify(string text) { return NativeLicense.Verify(text, Device, Now, key.ToXmlString(false), owner.ToXmlString(false), purchase.ToXmlString(false), Release); }

    /// <summary>
    /// A shallow copy with one key set or added, leaving static claim sets such as Purchase and
    /// Subscription unchanged for later cases. Nesting With applies several changes.
    /// </summary>
    static Dictionary<string, object> With(Dictionary<string, object> claims, string name, object value) { var copy = new Dictionary<string, object>(claims); copy[name] = value; return copy; }

    /// <summary>
    /// A valid two-seat purchase for Device. Both ids are new GUIDs per run, and seat 1 of 2 is
    /// inside the count.
    /// </summary>
    static readonly Dictionary<string, object> Purchase = new Dictionary<string, object> {
        { "product", "BRIRIBEX" }, { "kind", "purchase" }, { "edition", "pro" }, { "usage", "commercial" }, { "plan", "perpetual" }, { "deviceId", Device },
        { "licensee", "Muster GmbH" }, { "licenseId", Guid.NewGuid().ToString() }, { "activationId", Guid.NewGuid().ToString() }, { "seatCount", 2 }, { "seatNumber", 1 },
        { "notBeforeUtc", O(Now.AddDays(-30)) }, { "issuedUtc", O(Now.AddDays(-30)) }, { "purchasedUtc", O(Now.AddDays(-30)) }, { "updatesUntilUtc", O(Now.AddDays(300)) }, { "expiresUtc", Forever } };

    [Fact]
    public void APurchaseIsBoundToItsDeviceSeatAndUpdateWindow()
    {
        // The untouched purchase, signed with the purchase key and issuer, passes and returns its
        // licensee.
        Assert.Equal("Muster GmbH", Verify(Sign(purchase, Purchase, NativeLicense.PurchaseIssuer)).licensee);
        // Seat 3 of a two-seat licence is refused with the same message prefix as a wrong device
        // on the next line.
        Assert.StartsWith("Kauf-Lizenz passt nicht", Assert.Throws<InvalidDataException>(() => Verify(Sign(purchase, With(Purchase, "seatNumber", 3), NativeLicense.PurchaseIssuer))).Message);
        Assert.StartsWith("Kauf-Lizenz passt nicht", Assert.Throws<InvalidDataException>(() => Verify(Sign(purchase, With(Purchase, "deviceId", "x"), NativeLicense.PurchaseIssuer))).Message);
        // An update window ending before Release gives the program-version message, although
        // expiresUtc is still far off.
        Assert.StartsWith("Diese Programmversion liegt nach", Assert.Throws<InvalidDataException>(() => Verify(Sign(purchase, With(Purchase, "updatesUntilUtc", O(Now.AddDays(-20))), NativeLicense.PurchaseIssuer))).Message);
        // Correct claims and issuer, but signed with the subscription key: only the signature
        // check fails.
        Assert.Equal("Lizenzsignatur ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, Purchase, NativeLicense.PurchaseIssuer))).Message);
    }

    [Fact]
    public void AnOwnerLicenceNamesItsOneLicensee()
    {
        // deviceId is "*" rather than Device, and the licence still passes, so an owner licence is
        // not bound to this machine id.
        var claims = new Dictionary<string, object> { { "product", "BRIRIBEX" }, { "kind", "owner" }, { "edition", "owner" }, { "usage", "commercial" }, { "plan", "perpetual" }, { "deviceId", "*" },
            { "licensee", "Erika Beispiel" }, { "licenseId", "owner-1" }, { "notBeforeUtc", O(Now.AddDays(-1)) }, { "issuedUtc", O(Now.AddDays(-1)) }, { "expiresUtc", Forever } };
        Assert.Equal("owner", Verify(Sign(owner, claims, NativeLicense.OwnerIssuer)).edition);
        // This is correctly signed with the owner key, yet it is refused once licensee changes, so
        // Verify checks the owner licensee against more than the signature.
        Assert.Equal("Inhaberlizenz ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(owner, With(claims, "licensee", "Max Muster"), NativeLicense.OwnerIssuer))).Message);
        // Owner issuer with the purchase key gives the signature message, not the owner one.
        Assert.Equal("Lizenzsignatur ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(purchase, claims, NativeLicense.OwnerIssuer))).Message);
    }

    /// <summary>
    /// A monthly subscription with no kind, edition, usage or licensee claims, valid from a day ago
    /// for 29 more days.
    /// </summary>
    static readonly Dictionary<string, object> Subscription = new Dictionary<string, object> {
        { "product", "BRIRIBEX" }, { "plan", "month" }, { "deviceId", Device }, { "licenseId", "abo-1" },
        { "notBeforeUtc", O(Now.AddDays(-1)) }, { "issuedUtc", O(Now.AddDays(-1)) }, { "expiresUtc", O(Now.AddDays(29)) } };

    [Fact]
    public void ASubscriptionIsProUntilItExpiresAndAnOnlineLeaseLastsADay()
    {
        var claims = Verify(Sign(key, Subscription));
        // Edition and usage are absent from Subscription, so these values are filled in by Verify.
        Assert.Equal("pro", claims.edition);
        Assert.Equal("commercial", claims.usage);
        // An expiry one minute in the past is refused.
        Assert.StartsWith("Lizenz noch nicht gueltig", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, With(Subscription, "expiresUtc", O(Now.AddMinutes(-1)))))).Message);
        // The plan "week" is refused, while "month" passes.
        Assert.StartsWith("Lizenz passt nicht", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, With(Subscription, "plan", "week")))).Message);
        // An online lease: kind online, paid for 29 days, issued and valid from one minute ago.
        // Its expiresUtc is still the subscription's 29 days.
        var lease = With(With(With(With(Subscription, "kind", "online"), "paidUntilUtc", O(Now.AddDays(29))), "issuedUtc", O(Now.AddMinutes(-1))), "notBeforeUtc", O(Now.AddMinutes(-1)));
        // A lease expiring 20 hours ahead is accepted and keeps kind "online".
        Assert.Equal("online", Verify(Sign(key, With(lease, "expiresUtc", O(Now.AddHours(20))))).kind);
        // The same lease with the 29-day expiry is refused. The lease lifetime is limited
        // somewhere between 20 hours and 29 days.
        Assert.Equal("Online-Nutzungsnachweis ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, lease))).Message);
    }

    [Fact]
    public void AHobbyLicenceIsPrivateAndOnlyItMayBePerpetual()
    {
        // A hobby licence: its own product name, private usage and a perpetual plan with the
        // far-future expiry.
        var hobby = new Dictionary<string, object> { { "product", "BRIRIBEX-Hobby" }, { "edition", "hobby" }, { "usage", "private" }, { "licensee", "Max Muster" }, { "plan", "perpetual" },
            { "deviceId", Device }, { "licenseId", "hobby-1" }, { "notBeforeUtc", O(Now.AddDays(-1)) }, { "issuedUtc", O(Now.AddDays(-1)) }, { "expiresUtc", Forever } };
        Assert.Equal("hobby", Verify(Sign(key, hobby)).edition);
        // Hobby with commercial usage is refused with the scope message.
        Assert.Equal("Lizenzumfang ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, With(hobby, "usage", "commercial")))).Message);
        // A perpetual plan on a subscription (no hobby edition) is refused.
        Assert.Equal("Dauerlizenzumfang ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, With(Subscription, "plan", "perpetual")))).Message);
        Assert.Equal("Dauerlizenzumfang ungueltig.", Assert.Throws<InvalidDataException>(() => Verify(Sign(key, With(hobby, "expiresUtc", O(Now.AddYears(1)))))).Message);
    }
}

/// <summary>The native side's refusals, reached through the page.</summary>
public class NativeRefusalTests
{
    /// <summary>
    /// Set per test instance. Desktop keeps its data under this path, and the tests look there for
    /// files a refusal must not create.
    /// </summary>
    readonly string data = Path.Combine(Drawings.Folder(), "data");

    [Fact]
    public void ServicesRefuseLongInputIncompleteRecoveryAndUnknownActions()
    {
        // Request calls a named native service with a JavaScript object literal evaluated in the
        // page and returns the reply as a dictionary. Refusals arrive under "error".
        using (var desktop = new Desktop(data))
        {
            // An action name built from 65 characters is refused, and the message names the field.
            Assert.Equal("Eingabe ist zu lang: action", desktop.Request("feature", "{ action: 'x'.repeat(65) }")["error"]);
            // Recovery data needs both a werkcad format and entities: this one lacks entities, and
            // the next lacks format.
            Assert.Equal("Ungültige oder zu grosse Wiederherstellungsdatei.", desktop.Request("feature", "{ action: 'recovery-save', data: JSON.stringify({ format: 'werkcad' }) }")["error"]);
            Assert.Equal("Ungültige oder zu grosse Wiederherstellungsdatei.", desktop.Request("feature", "{ action: 'recovery-save', data: JSON.stringify({ entities: [] }) }")["error"]);
            Assert.Equal("Unbekannte Funktion.", desktop.Request("feature", "{ action: 'format-disk' }")["error"]);
            // After both refused recovery saves, no recovery file exists.
            Assert.False(File.Exists(Path.Combine(data, "Recovery.zcad")));
        }
    }

    [Fact]
    public void ACloudBackupChecksTheDocumentItIsGiven()
    {
        using (var desktop = new Desktop(data))
        {
            // Backups are configured and enabled before the backup calls below.
            Assert.True((bool)desktop.Request("cloud", "{ action: 'configure', enabled: true, keep: 5, interval: 5 }")["ok"]);
            const string id = "0123456789abcdef0123456789abcdef";
            // Sends documentId and the document, JSON-encoded then base64 via btoa under
            // documentBase65, and returns only the error. Null means accepted.
            Func<string, string, object> backup = (documentId, document) => desktop.Request("cloud", "{ action: 'backup', documentId: '" + documentId + "', documentBase65: btoa(JSON.stringify(" + document + ")) }")["error"];
            // The same hex id in upper case is refused as a drawing id, so ids must be lower case.
            Assert.Equal("Ungültige Zeichnungskennung.", backup(id.ToUpperInvariant(), "{ format: 'werkcad', cloudId: '" + id + "', entities: [] }"));
            // A document is refused when its format is not werkcad (here) or its cloudId differs
            // from documentId (next line).
            Assert.Equal("Keine gültige BRIRIBEX-Zeichnung.", backup(id, "{ format: 'dxf', cloudId: '" + id + "', entities: [] }"));
            Assert.Equal("Keine gültige BRIRIBEX-Zeichnung.", backup(id, "{ format: 'werkcad', cloudId: 'ffffffffffffffffffffffffffffffff', entities: [] }"));
            // Matching lowercase ids, the werkcad format and empty entities give no error.
            Assert.Null(backup(id, "{ format: 'werkcad', cloudId: '" + id + "', entities: [] }"));
        }
    }

    [Fact]
    public void OnlyApprovedReferencesAndAtMost64AreWatched()
    {
        // A reference drawing on disk. The data folder is created first because Drawings.Write is
        // given its full name.
        string file = Drawings.Write(Directory.CreateDirectory(data).FullName, "referenz.dxf", Drawings.Plan);
        using (var desktop = new Desktop(data))
        {
            // Watching a path that was never added as a reference is refused.
            Assert.StartsWith("Die Quelldatei muss zuerst", (string)desktop.Request("feature", "{ action: 'reference-watch', paths: [" + Desktop.Json.Serialize(file) + "] }")["error"]);
            // Adding the file through the page approves it, so the same watch request now counts
            // 1.
            desktop.Run("WerkCAD.addReference(" + Desktop.Json.Serialize(file) + ")");
            Assert.Equal(1, desktop.Request("feature", "{ action: 'reference-watch', paths: [" + Desktop.Json.Serialize(file) + "] }")["count"]);
            // The same path 65 times goes over the 64 limit. The count of 0 shows the whole
            // request is refused rather than cut to 64.
            var many = desktop.Request("feature", "{ action: 'reference-watch', paths: Array(65).fill(" + Desktop.Json.Serialize(file) + ") }");
            Assert.Equal("Maximal 64 automatische Referenzen.", many["error"]);
            Assert.Equal(0, many["count"]);
        }
    }

    [Fact]
    public void ASaveRefusesAnExtensionChangedInTheDialog()
    {
        using (var desktop = new Desktop(data, false))
        {
            // Draws one line and sets the format choice to svg. The final true gives the script a
            // value to return.
            desktop.Script("WerkCAD.addLine(0, 0, 5, 5); $('format').value = 'svg'; true");
            // Next waits for the page's save-result while the action clicks export and answers the
            // save dialog with a .png name.
            var saved = desktop.Next("save-result", () => { desktop.Click("export"); desktop.Choose(Path.Combine(data, "plan.png"), "Save"); });
            Assert.StartsWith("Die Dateiendung muss zum gewählten Format .svg passen.", (string)saved["error"]);
            // The refused save writes nothing under the chosen name.
            Assert.False(File.Exists(Path.Combine(data, "plan.png")));
            // Closes the window on the UI thread, then answers the prompt shown on close with No.
            Desktop.OnUi(() => { desktop.Window.Close(); return 0; });
            desktop.Answer(System.Windows.Forms.DialogResult.No);
        }
    }

    [Fact]
    public void SavesRefuseUnknownFormatsTheProtectedImportSourceAndOutsideChanges()
    {
        // The DXF is passed at start-up, so the page opens it as its import source.
        string dxf = Drawings.Write(Directory.CreateDirectory(data).FullName, "plan.dxf", Drawings.Plan);
        using (var desktop = new Desktop(data, true, dxf))
        {
            // Waits until the page reports plan.dxf as its source before saving.
            Desktop.Wait(() => desktop.Script("WerkCAD.getFileState().source") == "\"plan.dxf\"", "plan.dxf");
            // An .exe name is refused before any data is written.
            Assert.Equal("Dieses Dateiformat kann nicht gespeichert werden.", desktop.Request("save", "{ mode: 'export', name: 'plan.exe', data: btoa('x') }")["error"]);
            // Saving as DXF under the source's own name is refused.
            Assert.Equal("Die ursprüngliche Importdatei ist geschützt. Bitte einen anderen Dateinamen wählen.", ((Dictionary<string, object>)desktop.Run("WerkCAD.save('document-as', 'dxf', 'ACAD2000', 'plan')"))["error"]);
        }
        // Checked after the desktop is disposed: the import source still holds the plan text.
        Assert.Equal(Drawings.Plan, File.ReadAllText(dxf));
        string zcad = Drawings.Write(data, "plan.zcad", "{\"format\":\"werkcad\",\"name\":\"plan\",\"entities\":[]}");
        using (var desktop = new Desktop(data, true, zcad))
        {
            Desktop.Wait(() => desktop.Script("WerkCAD.getFileState().source") == "\"plan.zcad\"", "plan.zcad");
            // Changes the file on disk after it was opened, so the save below sees content it did
            // not load.
            File.WriteAllText(zcad, "{\"format\":\"werkcad\",\"entities\":[1]}");
            Assert.StartsWith("Die Datei wurde seit dem Öffnen", (string)desktop.Next("save-result", () => desktop.Click("save"))["error"]);
            // The refused save leaves the outside content in place.
            Assert.Equal("{\"format\":\"werkcad\",\"entities\":[1]}", File.ReadAllText(zcad));
        }
    }
}
