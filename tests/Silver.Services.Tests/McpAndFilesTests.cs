/*
 * Exercises the registered services for MCP authorization and metadata, temporary file exposure,
 * package compression and file-format detection, each test resolving its service from a DI scope.
 * The MCP tests log in through UserServiceTests.LogIn first, because grants and metadata need a
 * logged-in user and a current solution. The file tests use an anonymous SampleApplication scope
 * or the static SilverFileService members. Private helpers build every input in memory (gzip and
 * zip archives, compound-file heads, ImageSharp pictures, MP4 headers), so detection is checked
 * against real byte layouts without fixture files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Silver.Core;
using Silver.Models;
using Silver.Services.Authentication;
using Silver.Services.Mcp;
using Silver.Services.TempFile;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Silver.Services.Tests;

// Jobs F: MCP grants and metadata, temporary files, packages and file-format detection, through the registered services.
[Collection(nameof(GlobalConfiguration))]
public class McpAndFilesTests
{
    /// <summary>
    /// The resource each grant is bound to; Exchange and RefreshToken return null when given a
    /// different resource.
    /// </summary>
    private const string Resource = "https://silver.test/mcp";
    /// <summary>
    /// Loopback redirect of the inspector client; Exchange compares the redirect it is given with
    /// the one passed to Authorize.
    /// </summary>
    private const string Inspector = "http://127.0.0.1:7777/callback";
    /// <summary>
    /// Code verifier whose SHA-256, Base64Url-encoded, forms the S256 challenge; Exchange succeeds
    /// only when this exact verifier is given back.
    /// </summary>
    private const string Verifier = "a-verifier-of-more-than-forty-three-characters-0123456789";

    /// <summary>
    /// Resolves a required service from the given scope, so each test sees the scoped services of
    /// its own login or anonymous scope; throws if the service is not registered.
    /// </summary>
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// UTF-8 bytes with no byte-order mark, the base of every text-shaped sample below.
    /// </summary>
    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    private static byte[] Gzip(string json)
    {
        using MemoryStream output = new();
        // The GZipStream is disposed before ToArray so the compressed trailer is flushed into
        // output; reading inside the block would return a truncated stream.
        using (GZipStream gzip = new(output, CompressionMode.Compress))
        {
            gzip.Write(Text(json));
        }

        return output.ToArray();
    }

    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using MemoryStream output = new();
        // The archive must be disposed before ToArray, because ZipArchive writes its central
        // directory when it is disposed.
        using (ZipArchive zip = new(output, ZipArchiveMode.Create))
        {
            // Each entry's writer is disposed at the end of its iteration, closing the entry
            // before the next CreateEntry; in Create mode only one entry may be open at a time.
            foreach ((string name, string content) in entries)
            {
                using StreamWriter writer = new(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        return output.ToArray();
    }

    // An OLE compound file's signature followed by UTF-16 names, as its directory holds its streams' names.
    private static byte[] Ole(params string[] names) =>
        [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. names.SelectMany(n => Encoding.Unicode.GetBytes(n + "\0"))];

    /// <summary>
    /// Encodes a blank 8×4 RGBA image with the given ImageSharp save call, giving genuine PNG,
    /// JPEG, GIF or BMP bytes for detection and image validation.
    /// </summary>
    private static byte[] Picture(Action<Image, Stream> save)
    {
        using Image<Rgba32> image = new(8, 4);
        using MemoryStream stream = new();
        save(image, stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds a short header holding the ftyp tag and a four-character brand; only the brand
    /// differs between the Mp4, Mov and M4a cases below.
    /// </summary>
    private static byte[] Mp4(string brand) => [0, 0, 0, 0x18, .. Text("ftyp" + brand), 0, 0, 0, 0];

    /// <summary>
    /// Takes one authorization-code grant through its whole life: invalid requests are refused, the
    /// code is redeemed once, the refresh token rotates, replay of an old refresh token ends the
    /// grant, and only the owning client can revoke.
    /// </summary>
    [Fact]
    public async Task AnMcpClientIsAuthorizedExchangesItsCodeRefreshesOnceAndIsRevoked()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        SilverMcpGrantService grants = Get<SilverMcpGrantService>(scope);
        IUserService users = Get<IUserService>(scope);
        string token = users.GenerateToken();
        // S256 challenge: the Base64Url form of the SHA-256 of the verifier's ASCII bytes, the
        // value Exchange must match against the verifier it later receives.
        string challenge = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
        // The scope names two distinct permissions separated by a space; the token response
        // returns it unchanged.
        SilverMcpAuthorizationRequest request = new("inspector", Inspector, Resource, "action.spec.read solution.metadata.read", challenge, "S256");
        // Each variant changes one field: an unknown client, a known client with the other
        // client's redirect, a resource without its path, the plain method, a challenge equal to
        // the raw verifier, an empty scope, a repeated permission, and a write permission.
        // Authorize returns null for every one.
        foreach (SilverMcpAuthorizationRequest wrong in new[]
        {
            request with { ClientId = "stranger" }, request with { ClientId = "desktop" }, request with { Resource = "https://silver.test" },
            request with { ChallengeMethod = "plain" }, request with { Challenge = Verifier }, request with { Scope = "" },
            request with { Scope = "action.spec.read action.spec.read" }, request with { Scope = "action.spec.read solution.data.write" }
        })
        {
            Assert.Null(grants.Authorize(wrong, token));
        }

        // A blank user token is refused even for an otherwise valid request.
        Assert.Null(grants.Authorize(request, " "));

        // The code is given for the client, redirect, resource and verifier it was issued for, once.
        string code = grants.Authorize(request, token);
        // Wrong verifier, client and redirect are tried before the right exchange, which still
        // succeeds afterwards, so these failed attempts do not consume the code.
        Assert.Null(grants.Exchange(code, "inspector", Inspector, Resource, Verifier + "x", users));
        Assert.Null(grants.Exchange(code, "desktop", Inspector, Resource, Verifier, users));
        Assert.Null(grants.Exchange(code, "inspector", "http://127.0.0.1:7777/other", Resource, Verifier, users));
        SilverMcpTokenResponse issued = grants.Exchange(code, "inspector", Inspector, Resource, Verifier, users);
        Assert.Equal((token, request.Scope, "Bearer"), (issued.AccessToken, issued.Scope, issued.TokenType));
        // ExpiresIn is in seconds: seven days are 604800, and the lower bound allows a minute to
        // pass between issuing and this check.
        Assert.InRange(issued.ExpiresIn, 7 * 86400 - 60, 7 * 86400);
        Assert.Null(grants.Exchange(code, "inspector", Inspector, Resource, Verifier, users));
        // The user's token counts as active while a grant issued with it exists; an unknown string
        // does not.
        Assert.True(grants.IsAccessTokenActive(token));
        Assert.False(grants.IsAccessTokenActive("other"));

        // A refresh token serves once, for its client and resource; its reuse ends the grant.
        Assert.Null(grants.RefreshToken(issued.RefreshToken, "desktop", Resource, users));
        Assert.Null(grants.RefreshToken(issued.RefreshToken, "inspector", "https://other.test/mcp", users));
        SilverMcpTokenResponse refreshed = grants.RefreshToken(issued.RefreshToken, "inspector", Resource, users);
        // Refreshing rotates the refresh token, so the response carries a new one.
        Assert.NotEqual(issued.RefreshToken, refreshed.RefreshToken);
        Assert.True(grants.IsAccessTokenActive(refreshed.AccessToken));
        // This replay of the rotated-out token is what makes the next refresh with the new token
        // fail and its access token go inactive; swapping the two steps would leave the grant
        // alive.
        Assert.Null(grants.RefreshToken(issued.RefreshToken, "inspector", Resource, users));
        Assert.Null(grants.RefreshToken(refreshed.RefreshToken, "inspector", Resource, users));
        Assert.False(grants.IsAccessTokenActive(refreshed.AccessToken));

        // Only the grant's own client revokes it.
        SilverMcpAuthorizationRequest desktop = request with { ClientId = "desktop", RedirectUri = "https://desktop.test/callback", Scope = "solution.metadata.read" };
        // A second, independent grant for the desktop client, with its own redirect and a narrower
        // scope, so revocation is checked apart from the ended inspector grant.
        SilverMcpTokenResponse second = grants.Exchange(grants.Authorize(desktop, token), "desktop", desktop.RedirectUri, Resource, Verifier, users);
        // A revoke by another client neither throws nor ends the grant.
        grants.Revoke(second.RefreshToken, "inspector");
        Assert.True(grants.IsAccessTokenActive(second.AccessToken));
        grants.Revoke(second.RefreshToken, "desktop");
        Assert.False(grants.IsAccessTokenActive(second.AccessToken));
        // Once revoked, the grant's refresh token is refused as well.
        Assert.Null(grants.RefreshToken(second.RefreshToken, "desktop", Resource, users));
    }

    /// <summary>
    /// Reads the Demo solution's metadata as the logged-in admin: the listed controllers and
    /// business entities, one controller with its single main entity and its XML, and entities
    /// looked up by controller or by their own name.
    /// </summary>
    [Fact]
    public async Task McpMetadataDescribesTheControllersAndBusinessEntitiesOfTheCurrentSolution()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        ISilverMcpMetadataService metadata = Get<ISilverMcpMetadataService>(scope);
        Assert.Equal(["Customer", "Notification", "Order", "Person"], metadata.GetAvailableControllersNames());
        Assert.Equal(["Customer", "Notification", "Order", "Person"], metadata.GetAvailableBusinessEntities().Select(e => e.Name));

        // The lower-case name still finds the Customer controller.
        SilverMcpControllerSpecification customer = metadata.GetController("customer");
        Assert.Equal(("Demo", "Customer", "Customers"), (customer.SolutionName, customer.Controller.Name, customer.Controller.UiName));
        SilverMcpControllerEntityReference main = Assert.Single(customer.BusinessEntities);
        Assert.Equal(("Customer", "Customer", "Main", true), (main.Name, main.BusinessEntityName, main.Behaviour, main.Active));
        Assert.Contains("<SubController id=\"Orders\"", customer.ConfigurationXml);

        // Order reaches its entity through its controller, whereas Person has an entity but no
        // controller, so its ControllerName is null.
        SilverMcpBusinessEntitySpecification order = metadata.GetBusinessEntityByControllerName("Order");
        Assert.Equal(("Order", "Order", "Order", "SingleEntity"), (order.ControllerName, order.SilverBusinessEntityName, order.BusinessEntity.Name, order.BusinessEntity.Composition));
        SilverMcpBusinessEntitySpecification person = metadata.GetBusinessEntityByName("Person");
        Assert.Null(person.ControllerName);
        // The XML begins with the entity's own element, so it is that entity's fragment rather
        // than the whole solution.
        Assert.Matches("^<BusinessEntity [^>]*name=\"Person\"", person.ConfigurationXml);

        // An unknown name gives null from all three lookups instead of throwing.
        Assert.Null(metadata.GetController("Invoice"));
        Assert.Null(metadata.GetBusinessEntityByControllerName("Invoice"));
        Assert.Null(metadata.GetBusinessEntityByName("Invoice"));
        using IServiceScope anonymous = SampleApplication.CreateScope();
        // An anonymous scope has no current solution, so listing controllers throws
        // InvalidOperationException rather than returning an empty list.
        Assert.Throws<InvalidOperationException>(() => Get<ISilverMcpMetadataService>(anonymous).GetAvailableControllersNames());
    }

    /// <summary>
    /// Exposes files in the temporary store, finds them by their SHA-256 id, checks the default and
    /// the capped lifetime and the removal of expired data, and rejects an id that leads up a
    /// folder, empty content and a blank content type.
    /// </summary>
    [Fact]
    public async Task TemporaryFilesAreExposedLinkedFoundAndExpire()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        ITempFileService files = Get<ITempFileService>(scope);
        // A fresh GUID in each text gives it a hash of its own on every run, so files left in the
        // shared temp folder by earlier runs cannot satisfy these checks.
        byte[] report = Text("report " + Guid.NewGuid()), photo = Picture((i, s) => i.SaveAsPng(s)), brief = Text("brief " + Guid.NewGuid());
        string reportId = files.ExposeFile(report, "text/plain", "report.txt");
        // The id is the hex SHA-256 of the content, so the same bytes always get the same id.
        Assert.Equal(TempFileService.ComputeSha256Hex(report), reportId);
        string link = files.ExposeAndMakeLink(photo, "image/png", ttl: TimeSpan.FromDays(30));
        string photoId = TempFileService.ComputeSha256Hex(photo);
        // The link is the files API path followed by the id.
        Assert.Equal("/api/files/" + photoId, link);

        // The photo is looked up with its id in upper case and is still found.
        TempFileHandle reportFile = files.TryGet(reportId), photoFile = files.TryGet(photoId.ToUpperInvariant());
        Assert.Equal(report, File.ReadAllBytes(reportFile.FilePath));
        Assert.Equal(("text/plain", "report.txt"), (reportFile.ContentType, reportFile.FileName));
        // Exposed without a file name, the photo's FileName falls back to its id.
        Assert.Equal(("image/png", photoId), (photoFile.ContentType, photoFile.FileName));
        // No TTL gives the default hour, a longer one is cut to the day's maximum.
        Assert.InRange(reportFile.ExpiresUtc - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        Assert.InRange(photoFile.ExpiresUtc - DateTimeOffset.UtcNow, TimeSpan.FromHours(23.9), TimeSpan.FromDays(1));

        // A one-millisecond lifetime followed by a 20 ms wait lets the entry expire before the
        // lookup.
        string briefId = files.ExposeFile(brief, "text/plain", ttl: TimeSpan.FromMilliseconds(1));
        await Task.Delay(20);
        Assert.Null(files.TryGet(briefId));
        // By the time TryGet reports the file gone, its data file, named id plus .data in
        // TempFolder, no longer exists either.
        Assert.False(File.Exists(Path.Combine(files.TempFolder, briefId + ".data")));
        // A relative path that leads up a folder is not resolved to a stored file.
        Assert.Null(files.TryGet("../" + reportId[3..]));
        Assert.Null(files.TryGet(new string('0', 64)));
        // Empty content and a blank content type are argument errors.
        Assert.Throws<ArgumentException>(() => files.ExposeFile([], "text/plain"));
        Assert.Throws<ArgumentException>(() => files.ExposeFile(report, " "));
    }

    /// <summary>
    /// Round-trips a package through compression, feeds hand-written gzipped JSON whose $type names
    /// vary, and reads the default packages folder, where only well-formed .SilverPackage files
    /// count.
    /// </summary>
    [Fact]
    public async Task PackagesAreCompressedDecompressedAndReadFromTheDefaultFolderRefusingForeignTypes()
    {
        using IServiceScope scope = SampleApplication.CreateScope();
        IPackageService packages = Get<IPackageService>(scope);
        // Compressed form of an empty package, reused below as the valid package file.
        byte[] package = packages.GetCompressedPackage(new SilverPackage());
        Assert.IsType<SilverPackage>(packages.DeCompressPackage(package));
        // Packages carry Json.NET $type names, so deserialization chooses types from the data;
        // these strings build payloads that name the package type with a Parts dictionary whose
        // value type is set per case.
        const string type = "\"$type\":\"Silver.Models.SilverPackage, Silver\"";
        const string dictionary = "System.Collections.Generic.Dictionary`2[[System.String, System.Private.CoreLib],[{0}, System.Private.CoreLib]], System.Private.CoreLib";
        // With a dictionary of String to Int32 in Parts, the payload is still read as a
        // SilverPackage.
        Assert.IsType<SilverPackage>(packages.DeCompressPackage(Gzip($"{{{type},\"Parts\":{{\"$type\":\"{string.Format(dictionary, "System.Int32")}\"}}}}")));
        // Each payload names a type outside the package model: a file-system type at the root, a
        // dictionary of such values in Parts, or a service class in Parts. Every one makes
        // DeCompressPackage throw JsonSerializationException.
        byte[][] foreign =
        [
            Gzip("{\"$type\":\"System.IO.FileInfo, System.Private.CoreLib\",\"FileName\":\"/etc/passwd\"}"),
            Gzip($"{{{type},\"Parts\":{{\"$type\":\"{string.Format(dictionary, "System.IO.FileInfo")}\"}}}}"),
            Gzip($"{{{type},\"Parts\":{{\"$type\":\"Silver.Services.PackageService, Silver.Services\"}}}}")
        ];
        foreach (byte[] bytes in foreign)
        {
            Assert.Throws<JsonSerializationException>(() => packages.DeCompressPackage(bytes));
        }

        // GetDefaultPackages reads this folder under the app's base directory; it is created here
        // and deleted in finally, so nothing remains for other tests.
        string folder = Path.Combine(AppContext.BaseDirectory, "Templates", "DefaultPackages");
        Directory.CreateDirectory(folder);
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "Crm.SilverPackage"), package);
            File.WriteAllBytes(Path.Combine(folder, "Shop.SilverPackage"), package);
            File.WriteAllBytes(Path.Combine(folder, "Foreign.SilverPackage"), foreign[0]);
            File.WriteAllBytes(Path.Combine(folder, "Notes.txt"), package);
            // Two valid packages count; the foreign one is left out without failing the whole
            // call, and the .txt file is ignored although its bytes are a valid package.
            Assert.Equal(2, (await packages.GetDefaultPackages()).Count);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Checks content sniffing against genuine or hand-built headers for images, documents, office
    /// formats, media, executables and text. Then it checks detection by file name, content types,
    /// the image and video checks, and uploads saved under their hash.
    /// </summary>
    [Fact]
    public async Task FilesAreRecognisedByContentAndNameCheckedAsImagesOrVideosAndSavedByTheirHash()
    {
        // The PDF sample has non-ASCII bytes after its header, yet it must still be reported as
        // Pdf and not as text.
        byte[] png = Picture((i, s) => i.SaveAsPng(s)), pdf = Text("%PDF-1.7\n%âãÏÓ\n1 0 obj"), mp4 = Mp4("isom");
        (byte[] Data, FileFormat Format)[] cases =
        [
            (png, FileFormat.Png), (Picture((i, s) => i.SaveAsJpeg(s)), FileFormat.Jpeg), (Picture((i, s) => i.SaveAsGif(s)), FileFormat.Gif),
            (Picture((i, s) => i.SaveAsBmp(s)), FileFormat.Bmp), (pdf, FileFormat.Pdf),
            (Zip(("word/document.xml", "<w/>")), FileFormat.Docx), (Zip(("[Content_Types].xml", "application/vnd.ms-excel.sheet.macroEnabled"), ("xl/workbook.xml", "<x/>")), FileFormat.Xlsm),
            (Zip(("ppt/presentation.xml", "<p/>")), FileFormat.Pptx), (Zip(("notes.txt", "n")), FileFormat.Zip), (Gzip("{}"), FileFormat.GZip),
            (Ole("Root Entry", "WordDocument"), FileFormat.Doc), (Ole("Root Entry", "Workbook"), FileFormat.Xls), (Ole("Root Entry", "PowerPoint Document"), FileFormat.Ppt),
            (mp4, FileFormat.Mp4), (Mp4("qt  "), FileFormat.Mov), (Mp4("M4A "), FileFormat.M4a), ([.. Text("ID3"), 3, 0, 0, 0, 0, 0], FileFormat.Mp3),
            ([.. Text("RIFF"), 0, 0, 0, 0, .. Text("WAVEfmt ")], FileFormat.Wav), ([.. Text("OggS"), 0, 2, .. Text("OpusHead")], FileFormat.Opus),
            ([.. Text("MZ"), .. new byte[62]], FileFormat.Exe), (Text("{ \"name\": \"Ada\", \"city\": \"London\" }"), FileFormat.Json),
            (Text("<?xml version=\"1.0\"?><Customers/>"), FileFormat.Xml), (Text("<!DOCTYPE html><html><body/></html>"), FileFormat.Html),
            (Text("<svg xmlns=\"http://www.w3.org/2000/svg\"/>"), FileFormat.Svg), (Text("Name,City\nAda,London\n"), FileFormat.Csv),
            (Text("Just a line of plain text."), FileFormat.Txt), ([1, 2, 3, 4, 5], FileFormat.Unknown), ([0x25, 0x50], FileFormat.Unknown)
        ];
        // Zip archives are told apart by the entries they hold, Xlsm by its macro-enabled content
        // type, and a zip with none of these stays Zip. Compound files are told apart by their
        // stream names. Text is classed by shape (JSON object, XML declaration, HTML doctype, svg
        // root, comma rows, plain text), while five binary bytes and a two-byte PDF prefix are
        // Unknown.
        Assert.Equal(cases.Select(c => c.Format), cases.Select(c => SilverFileService.GetFileFormat(c.Data)));
        // By name only the extension counts and its case is ignored; htm maps to Html, jpeg to
        // Jpeg, and a name without an extension to Unknown.
        Assert.Equal([FileFormat.Docx, FileFormat.M4v, FileFormat.Opus, FileFormat.Html, FileFormat.Jpeg, FileFormat.Unknown],
            new[] { "Offer.DOCX", "clip.m4v", "song.opus", "page.htm", "photo.jpeg", "README" }.Select(SilverFileService.GetFileFormat));
        // GetContentType takes bytes, a name or a format; CSV gets a UTF-8 charset parameter, and
        // an exe name gets the generic octet-stream type.
        Assert.Equal(["application/pdf", "text/csv; charset=utf-8", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/octet-stream"],
            [SilverFileService.GetContentType(pdf), SilverFileService.GetContentType("rows.csv"), SilverFileService.GetContentType(FileFormat.Docx), SilverFileService.GetContentType("tool.exe")]);

        // IsImage counts SVG text as an image, while IsValidImage rejects text that is not an
        // image as well as empty input.
        Assert.Equal([true, true, false], new[] { png, Text("<svg viewBox=\"0 0 1 1\"></svg>"), pdf }.Select(SilverFileService.IsImage));
        Assert.Equal([true, false, false], new[] { png, Text("not an image at all"), [] }.Select(SilverFileService.IsValidImage));
        byte[] webm = [0x1A, 0x45, 0xDF, 0xA3, .. Text("webm")], mpeg = [0, 0, 1, 0xBA, 0x44];
        // IsVideo accepts the ftyp header, the WebM header and the MPEG pack start, but not a PNG
        // or audio that begins with an ID3 tag.
        Assert.Equal([true, true, true, false, false], new[] { mp4, webm, mpeg, png, Text("ID3 tag") }.Select(SilverFileService.IsVideo));

        // Equal content is stored once under its hash; the upload's temporary file does not stay.
        string root = Directory.CreateDirectory(Path.Combine(SampleApplication.Path, "uploads-" + Guid.NewGuid().ToString("N"))).FullName;
        (string hash, bool existed) first = await SilverFileService.SaveStreamAsHashAsync(new MemoryStream(pdf), root, default);
        (string hash, bool existed) again = await SilverFileService.SaveStreamAsHashAsync(new MemoryStream(pdf), root, default);
        // The PNG is saved once, so the folder should end with exactly two files.
        await SilverFileService.SaveStreamAsHashAsync(new MemoryStream(png), root, default);
        // An already-cancelled token makes the save throw OperationCanceledException or a subclass
        // of it, hence ThrowsAnyAsync.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SilverFileService.SaveStreamAsHashAsync(new MemoryStream(png), root, new CancellationToken(true)));
        // existed is false for the first save of some content and true for the second save of the
        // same bytes.
        Assert.Equal((TempFileService.ComputeSha256Hex(pdf), false, true), (first.hash, first.existed, again.existed));
        Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(root, first.hash)));
        // Only the two hashes are present: the cancelled save added nothing, and no upload left a
        // temporary file.
        Assert.Equal([first.hash, TempFileService.ComputeSha256Hex(png)], Directory.GetFiles(root).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Edge cases for content sniffing: short CSV and JSON, UTF-16 with byte-order marks, AAC
    /// against MP3 frame headers, text whose first letters match a program or bitmap signature,
    /// long UTF-8 text, and compound files whose stream names share a prefix.
    /// </summary>
    [Fact]
    public void ShortTextUtf16TextAacSoundTextStartingLikeAProgramAndLongUtf8TextAreNotMistaken()
    {
        (byte[] Data, FileFormat Format)[] cases =
        [
            (Text("a,b\n1,2\n"), FileFormat.Csv), (Text("{\"a\":1}"), FileFormat.Json),
            ([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Grüße, Welt")], FileFormat.Utf16Le), ([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes("Hello")], FileFormat.Utf16Be),
            ([0xFF, 0xF1, 0x50, 0x80, 0x02, 0x1F, 0xFC], FileFormat.Aac), ([0xFF, 0xFB, 0x90, 0x64, 0, 0], FileFormat.Mp3),
            (Text("MZ-Bank statement for May\n"), FileFormat.Txt), (Text("BMW,Audi\n3,4\n"), FileFormat.Csv),
            (Text(new string('a', 262143) + "ü"), FileFormat.Txt),
            (Ole("Root Entry", "PowerPoint Document", "Booking"), FileFormat.Ppt), (Ole("Root Entry", "Book"), FileFormat.Xls)
        ];
        // The string of 262143 ASCII bytes puts the two bytes of ü at offsets 262143 and 262144,
        // so a sample cut at 256 KiB would end in half a character, yet the result must still be
        // Txt. A PowerPoint stream wins over a Booking stream that begins with Book, while a lone
        // Book stream gives Xls.
        Assert.Equal(cases.Select(c => c.Format), cases.Select(c => SilverFileService.GetFileFormat(c.Data)));
    }
}
