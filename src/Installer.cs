/*
 * Patches the game executable with an Arabic translation. It finds the executable next to this
 * program or in the default Steam folder and checks its SHA-256 against known hashes. The
 * executable is treated as a fixed-size prefix followed by a zip archive. Install picks the
 * unmodified source, checks preconditions and builds a patched copy in a temporary file. It then
 * swaps that copy in with File.Replace and creates a backup only when none exists. Main turns the
 * outcome into an exit code and right-to-left message boxes, and relaunches elevated when access
 * is denied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class Installer {
  /// <summary>
  /// Byte length of the executable part before the zip payload. Build copies it unchanged and
  /// HasInstalledMarker skips it.
  /// </summary>
  private const int PrefixSize = 123904;
  private const string OriginalHash =
    "FE926C61F5A3D88D16098D57AD823E76BB273D0773AAAF1FE85324F1AA967881";
  private const string PreviousLocalizedHash =
    "8AC7950960A84D57368EB643B743728B5BB0EECED448A3BAA90B467BDD256C91";
  private const string PreviousMarker = "sardoinky-arabic-1.0.7-exit-fix.txt";
  private const string Marker = "sardoinky-arabic-1.0.7-icu-compat.txt";
  private const string Title = "تعريب Sardoinky";
  private const MessageBoxOptions Rtl =
    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;

  [STAThread]
  private static int Main(string[] args) {
    // Quiet mode needs exactly one argument, "--quiet". It suppresses every message box.
    var quiet = args.Length == 1 && args[0] == "--quiet";
    try {
      var game = FindGame();
      var install = Install(game);
      if (!quiet) {
        Show((install ? "تم تثبيت التعريب." : "التعريب مثبّت بالفعل.") +
          "\n\nشغّل Sardoinky من Steam. اختر العربية من الإعدادات ← اللغة إذا لزم الأمر.",
          MessageBoxIcon.Information
        );
      }
      return 0;
    } catch (UnauthorizedAccessException) {
      // Elevation is tried only on a bare launch. The relaunched copy gets "--elevated", so
      // args.Length is 1. A second access failure therefore shows the message below instead of
      // relaunching again.
      if (!quiet && args.Length == 0) {
        try {
          var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location);
          start.UseShellExecute = true;
          start.Verb = "runas";
          start.Arguments = "--elevated";
          Process.Start(start);
          // Returns 0 once the elevated process has started, without waiting for its result.
          return 0;
        } catch (System.ComponentModel.Win32Exception) {
          Show("تعذّر الحصول على إذن تعديل مجلد اللعبة.", MessageBoxIcon.Warning);
          return 1;
        }
      }
      if (!quiet) Show("تعذّر الكتابة في مجلد اللعبة.", MessageBoxIcon.Warning);
      return 1;
    } catch (Exception error) {
      if (!quiet) Show(error.Message, MessageBoxIcon.Warning);
      return 1;
    }
  }

  private static void Show(string message, MessageBoxIcon icon) {
    MessageBox.Show(message, Title, MessageBoxButtons.OK,
      icon, MessageBoxDefaultButton.Button1, Rtl);
  }

  private static string FindGame() {
    // A copy placed beside the game executable takes precedence over the default Steam install
    // path.
    var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sardoinky.exe");
    if (File.Exists(bundled)) return bundled;
    var installed = Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.ProgramFilesX86),
      @"Steam\steamapps\common\Sardoinky\sardoinky.exe"
    );
    if (File.Exists(installed)) return installed;
    throw new InvalidOperationException(
      "لم يُعثر على اللعبة. ضع هذا الملف بجانب sardoinky.exe ثم شغّله.");
  }

  /// <summary>
  /// Returns true when it wrote a patched file and false when the current translation is already
  /// installed. If the hash matches OriginalHash, the game itself is the source. If it matches
  /// PreviousLocalizedHash or carries PreviousMarker, the build starts from the backup instead.
  /// That backup must hash to OriginalHash, so the new translation is never layered over the old
  /// one.
  /// </summary>
  private static bool Install(string game) {
    var currentHash = Hash(game);
    var backup = game + ".original.bak";
    var source = game;
    if (currentHash != OriginalHash) {
      if (HasInstalledMarker(game, Marker)) return false;
      if (currentHash != PreviousLocalizedHash &&
          !HasInstalledMarker(game, PreviousMarker)) {
        throw new InvalidOperationException(
          "إصدار اللعبة غير مدعوم. هذا التعريب مخصص لإصدار Steam 1.0.7، البنية 26836748.");
      }
      if (!File.Exists(backup) || Hash(backup) != OriginalHash) {
        throw new InvalidOperationException(
          "لتحديث التعريب السابق، استعد ملفات اللعبة من Steam عبر التحقق من سلامة الملفات ثم أعد تشغيل المثبّت.");
      }
      source = backup;
    }
    // Either of the two ICU libraries in the system directory is enough.
    if (!File.Exists(Path.Combine(Environment.SystemDirectory, "icu.dll")) &&
        !File.Exists(Path.Combine(Environment.SystemDirectory, "icuuc.dll"))) {
      throw new InvalidOperationException(
        "تعذّر العثور على مكتبة عرض العربية. يلزم Windows 10 إصدار 1703 أو أحدث، بنواة 64 بت.");
    }
    var font = Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.Fonts), "arial.ttf");
    if (!File.Exists(font)) {
      throw new InvalidOperationException("تعذّر العثور على خط Arial في ويندوز.");
    }
    // Any still-running process named sardoinky aborts the install. Each Process object is
    // disposed.
    foreach (var process in Process.GetProcessesByName("sardoinky")) {
      using (process) if (!process.HasExited) {
        throw new InvalidOperationException("أغلق Sardoinky ثم شغّل مثبّت التعريب مرة أخرى.");
      }
    }
    // File.Replace never overwrites an existing backup. A backup that does not match the original
    // is therefore refused here rather than kept.
    if (File.Exists(backup) && Hash(backup) != OriginalHash) {
      throw new InvalidOperationException(
        "توجد نسخة احتياطية مختلفة في مجلد اللعبة. أعد تسمية ملف النسخة الاحتياطية ثم أعد المحاولة.");
    }
    // The temporary file sits in the game folder under a random name, so it is on the same volume
    // as the target for File.Replace.
    var temp = Path.Combine(Path.GetDirectoryName(game),
      "sardoinky-arabic-" + Guid.NewGuid().ToString("N") + ".tmp");
    try {
      Build(source, temp, font);
      // The game is rehashed after the slow build. A change since the first hash aborts before
      // anything is replaced.
      if (Hash(game) != currentHash) {
        throw new IOException("تغيّر ملف اللعبة أثناء التثبيت. أعد المحاولة بعد إغلاقها.");
      }
      // When the source was the backup, the backup already exists and null is passed, so the old
      // localized file is discarded rather than backed up.
      File.Replace(temp, game, File.Exists(backup) ? null : backup);
      return true;
    } finally {
      // Removes the temporary file when Build or the hash check throws. After a successful replace
      // it no longer exists.
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  private static string Hash(string path) {
    using (var input = File.OpenRead(path)) using (var sha = SHA256.Create()) {
      // BitConverter yields uppercase hex with dashes. Stripping the dashes matches the format of
      // the hash constants.
      return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
    }
  }

  /// <summary>
  /// True only when the archive after the prefix has both the marker and lang/ar/ui.lua. A file no
  /// longer than the prefix, or a payload that is not a zip, gives false. Other I/O errors
  /// propagate.
  /// </summary>
  private static bool HasInstalledMarker(string path, string marker) {
    try {
      using (var payload = new MemoryStream())
      using (var input = File.OpenRead(path)) {
        if (input.Length <= PrefixSize) return false;
        input.Position = PrefixSize;
        input.CopyTo(payload);
        payload.Position = 0;
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
          return archive.GetEntry(marker) != null && archive.GetEntry("lang/ar/ui.lua") != null;
        }
      }
    } catch (InvalidDataException) {
      return false;
    }
  }

  private static void Build(string game, string output, string font) {
    using (var input = File.OpenRead(game))
    using (var payload = new MemoryStream()) {
      var prefix = new byte[PrefixSize];
      // leaveOpen keeps input usable after the reader is disposed, so CopyTo can continue from
      // byte PrefixSize.
      using (var binary = new BinaryReader(input, System.Text.Encoding.UTF8, true)) {
        if (binary.Read(prefix, 0, prefix.Length) != prefix.Length) {
          throw new InvalidDataException("ملف اللعبة غير مكتمل.");
        }
      }
      input.CopyTo(payload);
      payload.Position = 0;
      using (var package = Assembly.GetExecutingAssembly()
          .GetManifestResourceStream("Translation"))
      using (var translation = new ZipArchive(package, ZipArchiveMode.Read))
      using (var archive = new ZipArchive(payload, ZipArchiveMode.Update, true)) {
        // Each script is renamed by copying it to "original_" plus its name and deleting the old
        // entry. The translation entries can then supply new files under the same names. The check
        // below requires main.lua, which must now come from the translation.
        foreach (var name in new[] {
          "main.lua", "subscene.lua", "floatingtext.lua", "typewriter.lua"
        }) {
          var entry = archive.GetEntry(name);
          if (entry == null) throw new InvalidDataException("ملفات اللعبة غير مكتملة.");
          CopyEntry(entry, archive.CreateEntry("original_" + name,
            CompressionLevel.Optimal));
          entry.Delete();
        }
        // Every entry of the embedded "Translation" resource is added under its own path.
        foreach (var entry in translation.Entries) {
          CopyEntry(entry, archive.CreateEntry(entry.FullName,
            CompressionLevel.Optimal));
        }
        using (var ttf = File.OpenRead(font))
        using (var destination = archive.CreateEntry(
            "arabic-font.ttf", CompressionLevel.Optimal).Open()) {
          ttf.CopyTo(destination);
        }
        // The marker is an empty entry. Only its presence matters to HasInstalledMarker.
        archive.CreateEntry(Marker);
      }
      // The archive is reopened read-only because the update archive writes its final directory
      // only on dispose. Its leaveOpen keeps payload alive for this.
      payload.Position = 0;
      using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, true)) {
        if (archive.GetEntry("main.lua") == null ||
            archive.GetEntry("lang/ar/ui.lua") == null ||
            archive.GetEntry("arabic-font.ttf") == null ||
            archive.GetEntry(Marker) == null) {
          throw new InvalidDataException("تعذّر التحقق من ملفات التعريب.");
        }
      }
      // CreateNew throws if the output file already exists.
      using (var outputStream = new FileStream(
          output, FileMode.CreateNew)) {
        outputStream.Write(prefix, 0, prefix.Length);
        payload.Position = 0;
        payload.CopyTo(outputStream);
      }
    }
  }

  /// <summary>
  /// Copies the decompressed content of one entry into another. Both streams are closed afterwards.
  /// </summary>
  private static void CopyEntry(ZipArchiveEntry from, ZipArchiveEntry to) {
    using (var source = from.Open())
    using (var destination = to.Open()) source.CopyTo(destination);
  }
}
