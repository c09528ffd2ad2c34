/*
 * Exercises the installer's private members through reflection. Main run with "--quiet" must
 * return 0 or 1 and leave the game file unchanged, and Build must write a patched copy with the
 * expected payload. Each test makes a fake fused game in memory, a fixed prefix followed by a zip,
 * and writes it to disk. It then calls the member and reads the zip back by skipping the prefix.
 * The constructor makes a fresh temporary folder, and Dispose deletes it with the shared game file
 * after each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

// The installer's class and members are private, so the tests reach them by reflection. The Main
// tests share one game file beside the assembly, where FindGame looks: they stay in this one class,
// whose tests xunit runs one after another.
public class InstallerTests : IDisposable {
  /// <summary>
  /// Game writes exactly this many bytes before the zip, and Payload skips the same count to start
  /// reading at the zip's first byte.
  /// </summary>
  private const int PrefixSize = 123904;
  /// <summary>
  /// Passing true makes GetType throw rather than return null when the type is absent.
  /// </summary>
  private static readonly Type Installer = Assembly.Load("Installer").GetType("Installer", true);
  /// <summary>
  /// The four scripts of the expected build. Build must keep each of them under an "original_"
  /// name.
  /// </summary>
  private static readonly string[] Scripts = {
    "main.lua", "subscene.lua", "floatingtext.lua", "typewriter.lua"
  };
  private readonly string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sardoinky.exe");
  private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

  public InstallerTests() {
    Directory.CreateDirectory(folder);
  }

  public void Dispose() {
    File.Delete(game);
    Directory.Delete(folder, true);
  }

  private static object Call(string name, params object[] args) {
    try {
      return Installer.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    } catch (TargetInvocationException error) {
      // Rethrowing the inner exception lets Assert.Throws see the installer's own exception type,
      // such as InvalidDataException, instead of the reflection wrapper.
      throw error.InnerException;
    }
  }

  private static string Constant(string name) {
    return (string)Installer.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
  }

  // A fused game: a prefix of varied bytes, then a zip whose entries each hold "-- <name>".
  private static byte[] Game(params string[] entries) {
    using (var zip = new MemoryStream()) {
      // leaveOpen is true so the stream stays readable once the archive is disposed. Disposing the
      // archive is what writes the zip's central directory.
      using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
        foreach (var name in entries) {
          using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("-- " + name);
        }
      }
      // The byte values cycle through 0 to 250, so byte 251 is 0 again and the prefix has no long
      // uniform runs.
      return Enumerable.Range(0, PrefixSize).Select(i => (byte)(i % 251)).Concat(zip.ToArray()).ToArray();
    }
  }

  private static ZipArchive Payload(byte[] game) {
    return new ZipArchive(new MemoryStream(game, PrefixSize, game.Length - PrefixSize));
  }

  private static string Text(ZipArchive archive, string name) {
    using (var reader = new StreamReader(archive.GetEntry(name).Open())) return reader.ReadToEnd();
  }

  private int RunQuiet(byte[] contents) {
    File.WriteAllBytes(game, contents);
    // The string array is wrapped in an object array so that it reaches Main as its single
    // argument rather than being spread by params.
    var code = (int)Call("Main", new object[] { new[] { "--quiet" } });
    // Whatever the result, a quiet run must leave the game file byte for byte as written.
    Assert.Equal(contents, File.ReadAllBytes(game));
    return code;
  }

  [Fact]
  public void AnInstalledTranslationIsReportedAsInstalled() {
    Assert.Equal(0, RunQuiet(Game("main.lua", "lang/ar/ui.lua", Constant("Marker"))));
  }

  [Fact]
  public void AnotherBuildIsRefused() {
    Assert.Equal(1, RunQuiet(Game(Scripts)));
    // The marker counts only beside the translation's own files.
    Assert.Equal(1, RunQuiet(Game("main.lua", Constant("Marker"))));
  }

  [Fact]
  public void APreviousTranslationIsNotUpdatedWithoutTheOriginalBackup() {
    // The earlier marker alone is not enough: no "original_" backups are present, so the run is
    // refused.
    Assert.Equal(1, RunQuiet(Game("main.lua", "lang/ar/ui.lua", Constant("PreviousMarker"))));
  }

  [Fact]
  public void BuildKeepsThePrefixAndTheScriptsAndAddsTheTranslation() {
    var source = Path.Combine(folder, "sardoinky.exe");
    var font = Path.Combine(folder, "arial.ttf");
    var output = Path.Combine(folder, "patched.exe");
    File.WriteAllBytes(source, Game(Scripts));
    File.WriteAllBytes(font, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
    Call("Build", source, output, font);

    var patched = File.ReadAllBytes(output);
    // The prefix must be copied unchanged.
    Assert.Equal(File.ReadAllBytes(source).Take(PrefixSize), patched.Take(PrefixSize));
    using (var archive = Payload(patched))
    using (var translation = new ZipArchive(Installer.Assembly.GetManifestResourceStream("Translation"))) {
      foreach (var name in Scripts) Assert.Equal("-- " + name, Text(archive, "original_" + name));
      // Only the backup copy of subscene.lua remains.
      Assert.Null(archive.GetEntry("subscene.lua"));
      Assert.Equal(Text(translation, "main.lua"), Text(archive, "main.lua"));
      Assert.Equal(Text(translation, "lang/ar/ui.lua"), Text(archive, "lang/ar/ui.lua"));
      using (var copy = new MemoryStream()) {
        archive.GetEntry("arabic-font.ttf").Open().CopyTo(copy);
        Assert.Equal(File.ReadAllBytes(font), copy.ToArray());
      }
      Assert.NotNull(archive.GetEntry(Constant("Marker")));
    }
    Assert.True((bool)Call("HasInstalledMarker", output, Constant("Marker")));
  }

  [Fact]
  public void BuildRefusesAGameWithoutOneOfItsScripts() {
    var source = Path.Combine(folder, "sardoinky.exe");
    var output = Path.Combine(folder, "patched.exe");
    File.WriteAllBytes(source, Game("main.lua", "subscene.lua", "floatingtext.lua"));
    // The source also stands in for the font, since the missing script must be rejected first, and
    // no output file may be left behind.
    Assert.Throws<InvalidDataException>(() => Call("Build", source, output, source));
    Assert.False(File.Exists(output));
  }
}
