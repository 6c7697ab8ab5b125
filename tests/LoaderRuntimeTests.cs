/*
 * Checks that the loader refuses a core assembly when its registration in active-core.json fails
 * to check out. Refusal writes the given bytes to a path under the loader's own folder, writes a
 * matching pointer file, runs Runtime.Execute, and returns the exception message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteRio.GeoSite.Loader;
using Xunit;

namespace MelteRio.Tests;

// Runtime reads active-core.json beside the loader assembly (this test folder); the tests of this class run one at a time.
public class LoaderRuntimeTests
{
    static readonly string Root = Path.GetDirectoryName(typeof(App).Assembly.Location)!;

    static string Refusal(string dll, byte[] bytes, string? sha256 = null, string assemblyName = "MelteRio.GeoSite.Core.B1")
    {
        var path = Path.GetFullPath(Path.Combine(Root, dll));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // Unless a hash is given, the pointer's sha256 is computed from the bytes just written, so
        // the hash check passes and only the chosen field is wrong.
        File.WriteAllText(Path.Combine(Root, "active-core.json"), JsonSerializer.Serialize(new
        {
            contractVersion = 1, version = "1.1.0", dll, sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(bytes)), assemblyName
        }));
        string message = "";
        var data = new ExternalCommandData(new UIApplication(new Document("Proyecto")));
        return Assert.Throws<InvalidOperationException>(() => Runtime.Execute(data, ref message, new ElementSet())).Message;
    }

    [Fact]
    public void CoreIsRefusedUnlessItsPathHashAndIdentityCheckOut()
    {
        var someAssembly = File.ReadAllBytes(typeof(Document).Assembly.Location);

        Assert.Equal("La copia del Core no coincide con su registro.",
            Refusal("Cores/MelteRio.GeoSite.Core.B1.dll", someAssembly, sha256: new string('0', 64)));
        Assert.Equal("Ruta de Core fuera del paquete.",
            Refusal("Outside/MelteRio.GeoSite.Core.B1.dll", someAssembly));
        // With a correct hash and a path inside Cores, the Revit API assembly's bytes fail on
        // their assembly name. The first two cases would fail that same identity check, yet they
        // return the hash and path messages instead, so those checks come first.
        Assert.Equal("Identidad del Core inválida.",
            Refusal("Cores/MelteRio.GeoSite.Core.B1.dll", someAssembly));
    }
}
