/*
 * Loads MGF spectrum files and checks their entries against a precursor's charge, m/z, retention
 * time and scan. MascotGenericFormatFiles asks an injected IAskForMgfFile to locate a file by name
 * and caches the parsed MascotGenericFormatFile. That file's constructor reads the whole file at
 * once into one key/value MascotGenericFormatEntry per BEGIN IONS block. SkipFileException carries
 * a fixed missing-file message.
 */
namespace MsmsImportExport
{
  #region using

  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;

  #endregion

  public interface IAskForMgfFile
  {
    FileInfo FindMgfFile(string mgfFileName);
  }

  public class MascotGenericFormatFiles
  {
    private readonly IAskForMgfFile mgfFinder;
    private readonly Dictionary<string, MascotGenericFormatFile> files;

    public MascotGenericFormatFiles(IAskForMgfFile mgfFinder)
    {
      this.mgfFinder = mgfFinder;
      files = new Dictionary<string, MascotGenericFormatFile>();
    }

    /// <summary>
    /// The first request for a name asks the finder and caches the outcome, including null when no
    /// file is found. The finder is therefore consulted at most once per name, and each file is
    /// parsed once. Names are compared case-sensitively by the dictionary's default comparer.
    /// </summary>
    public MascotGenericFormatFile File(string mgfFileName)
    {
      if (!files.ContainsKey(mgfFileName))
      {
        var mgfFileInfo = mgfFinder.FindMgfFile(mgfFileName);
        files[mgfFileName] = mgfFileInfo == null ? null : new MascotGenericFormatFile(mgfFileInfo);
      }
      return files[mgfFileName];
    }
  }

  public class MascotGenericFormatFile
  {
    private readonly List<MascotGenericFormatEntry> entries;

    public MascotGenericFormatFile(FileInfo mgfFileInfo)
    {
      entries = new List<MascotGenericFormatEntry>();
      MascotGenericFormatEntry entry = null;
      // Lines are trimmed before matching, so indented markers still count. BEGIN IONS opens a new
      // entry, END IONS closes it, and KEY=VALUE lines are stored only while an entry is open;
      // other lines are ignored. The split is at the first '=', so TITLE=a=b stores a=b, a line
      // starting with '=' is skipped, and a repeated key keeps its last value. An entry whose END
      // IONS never comes is still kept, since it was added at BEGIN IONS.
      foreach (var line in File.ReadLines(mgfFileInfo.FullName).Select(line => line.Trim()))
      {
        var separator = line.IndexOf('=');
        if (line == "BEGIN IONS")
          entries.Add(entry = new MascotGenericFormatEntry());
        else if (line == "END IONS")
          entry = null;
        else if (separator > 0 && entry != null)
          entry[line.Substring(0, separator)] = line.Substring(separator + 1);
      }
    }

    public IEnumerable<MascotGenericFormatEntry> Entries { get { return entries; } }
  }

  public class MascotGenericFormatEntry : Dictionary<string, string>
  {
    /// <summary>
    /// Throws KeyNotFoundException when the entry has no TITLE line.
    /// </summary>
    public string SequestConventionTitle { get { return this["TITLE"]; } }

    /// <summary>
    /// All conditions must hold. CHARGE without its trailing '+' must equal charge (2+ gives 2).
    /// The first space-separated token of PEPMASS must be within 0.01 of mz, so PEPMASS=500.255
    /// 1000 matches 500.25. RTINSECONDS must be within 30 seconds of retentionTime. SCANS, only
    /// when present, must equal startScan as text. A missing CHARGE, PEPMASS or RTINSECONDS throws
    /// KeyNotFoundException, and numbers are parsed with the invariant culture.
    /// </summary>
    public bool Matches(double mz, int charge, int startScan, TimeSpan retentionTime)
    {
      string scans;
      return this["CHARGE"].TrimEnd('+') == charge.ToString()
        && Math.Abs(double.Parse(this["PEPMASS"].Split(' ')[0], CultureInfo.InvariantCulture) - mz) <= 0.01
        && Math.Abs(double.Parse(this["RTINSECONDS"], CultureInfo.InvariantCulture) - retentionTime.TotalSeconds) <= 30
        && (!TryGetValue("SCANS", out scans) || scans == startScan.ToString());
    }
  }

  public class SkipFileException : Exception
  {
    /// <summary>
    /// The constructor is private, so instances come only from CreateMissingMgfException.
    /// </summary>
    private SkipFileException() : base(@"MGF file not found.")
    {
    }

    public static SkipFileException CreateMissingMgfException()
    {
      return new SkipFileException();
    }
  }
}
