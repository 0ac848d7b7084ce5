/*
 * Reads pepXML search results into PeptideSearchHit dictionaries. PepXmlReader loads the whole
 * document, and an injected IReadPepXmlModificationTable first fills one shared
 * PepXmlModificationTable from every search_summary. Then, for each spectrum_query, an
 * IPepXmlQueryTitleReader supplies candidate titles and each search_hit becomes a hit. Each hit
 * takes its modification descriptions from that table, and its neutral mass passes through an
 * IValidatePepXmlNeutralMasses. Masses and PepXmlModificationId supply residue masses and the
 * lookup keys, and MassCharge converts a singly protonated mass to m/z.
 */
namespace MsmsImportExport
{
  #region using

  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Xml;
  using System.Xml.Linq;

  #endregion

  public interface IPepXmlQueryTitleReader
  {
    IEnumerable<string> PossibleTitles(XElement spectrumQuery);
  }

  public interface IReadPepXmlModificationTable
  {
    void ReadModifications(XElement searchSummaryElement, PepXmlModificationTable modificationTable);
  }

  public interface IValidatePepXmlNeutralMasses
  {
    double ValidateNeutralMass(string peptideSequence, IEnumerable<PeptideModificationWithMass> modifications,
      double neutralMassFromPepXml);
  }

  public static class PepXmlFormat
  {
    public static readonly XNamespace Namespace = "http://regis-web.systemsbiology.net/pepXML";
    public static readonly XName SearchParameterElement = Namespace + "parameter";
    public static readonly XName SearchParameterNameAttribute = "name";
    public static readonly XName SearchParameterValueAttribute = "value";

    /// <summary>
    /// Throws XmlException naming the attribute instead of returning null, so callers can read
    /// .Value directly.
    /// </summary>
    public static XAttribute RequiredAttribute(this XElement element, XName name)
    {
      var attribute = element.Attribute(name);
      if (attribute == null)
        throw new XmlException(@"Missing attribute " + name);
      return attribute;
    }

    /// <summary>
    /// Parses with the invariant culture, so 79.966 reads the same under a culture with a decimal
    /// comma; a non-numeric value throws FormatException.
    /// </summary>
    public static double RequiredAttributeAsNumber(this XElement element, XName name)
    {
      return double.Parse(element.RequiredAttribute(name).Value, CultureInfo.InvariantCulture);
    }
  }

  public class PepXmlModification
  {
    private readonly string id;
    private readonly string description;

    public PepXmlModification(string id, double deltaMass, double totalMass, string description)
    {
      this.id = id;
      this.description = description;
    }

    public string Id { get { return id; } }
    public string Description { get { return description; } }
  }

  public static class PepXmlModificationId
  {
    /// <summary>
    /// Joins the residue letter with the total mass rounded to two decimals and a point, so 'S'
    /// with 166.998 gives S167.00. A lookup in PepXmlModificationTable finds an entry only when it
    /// was added under the same string.
    /// </summary>
    public static string AminoAcidModificationId(char residue, double totalMass)
    {
      return residue + totalMass.ToString("F2", CultureInfo.InvariantCulture);
    }
  }

  /// <summary>
  /// Keyed by Id, so adding a second modification with an existing Id throws ArgumentException, and
  /// lookups go through Contains and the string indexer.
  /// </summary>
  public class PepXmlModificationTable : KeyedCollection<string, PepXmlModification>
  {
    protected override string GetKeyForItem(PepXmlModification modification)
    {
      return modification.Id;
    }
  }

  public class PeptideModificationWithMass
  {
    private readonly int position;
    private readonly double deltaMass;
    private readonly string description;

    public PeptideModificationWithMass(int position, double deltaMass, string description)
    {
      this.position = position;
      this.deltaMass = deltaMass;
      this.description = description;
    }

    public int Position { get { return position; } }
    public double DeltaMass { get { return deltaMass; } }
    public string Description { get { return description; } }
  }

  public class PepXmlReader
  {
    private static readonly XNamespace pepXml = PepXmlFormat.Namespace;
    private readonly TextReader textReader;
    private readonly string[] scoreNames;
    private readonly IPepXmlQueryTitleReader titleReader;
    private readonly IValidatePepXmlNeutralMasses neutralMassValidator;
    private readonly IReadPepXmlModificationTable modificationTableReader;

    public PepXmlReader(TextReader textReader, string[] scoreNames, IPepXmlQueryTitleReader titleReader,
      IValidatePepXmlNeutralMasses neutralMassValidator, IReadPepXmlModificationTable modificationTableReader)
    {
      this.textReader = textReader;
      this.scoreNames = scoreNames;
      this.titleReader = titleReader;
      this.neutralMassValidator = neutralMassValidator;
      this.modificationTableReader = modificationTableReader;
    }

    /// <summary>
    /// All work happens on this call: the list is fully built before it is returned. Cancellation
    /// is checked before each query. Progress is set after each query to the fraction done, so 3 of
    /// 4 queries gives 0.75. With no spectrum_query elements, neither cancellation nor progress is
    /// touched and an empty list comes back.
    /// </summary>
    public IEnumerable<PeptideSearchHit> ReadHits(IRecordProgress progress, CancellationToken cancellationToken)
    {
      var document = XDocument.Load(textReader);
      var modificationTable = new PepXmlModificationTable();
      foreach (var searchSummary in document.Descendants(pepXml + "search_summary"))
        modificationTableReader.ReadModifications(searchSummary, modificationTable);
      var queries = document.Descendants(pepXml + "spectrum_query").ToList();
      var hits = new List<PeptideSearchHit>();
      for (var i = 0; i < queries.Count; i++)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // Materialized once per query, so all hits of that query share the same titles array.
        var titles = titleReader.PossibleTitles(queries[i]).ToArray();
        hits.AddRange(queries[i].Descendants(pepXml + "search_hit").Select(hit => ReadHit(hit, titles, modificationTable)));
        progress.Progress = (i + 1.0) / queries.Count;
      }
      return hits;
    }

    private PeptideSearchHit ReadHit(XElement hit, string[] titles, PepXmlModificationTable modificationTable)
    {
      var sequence = hit.RequiredAttribute("peptide").Value;
      // ToList evaluates the modifications once, so the validator and the formatting below iterate
      // the same objects.
      var modifications = hit.Descendants(pepXml + "mod_aminoacid_mass").Select(modification =>
      {
        // position is 1-based, hence position - 1. mass is the total mass of the modified residue,
        // so the delta subtracts the unmodified residue: S at 166.99799 minus 87.03203 gives
        // +79.96596. The description is null when the id is not in the table.
        var position = (int) modification.RequiredAttributeAsNumber("position");
        var mass = modification.RequiredAttributeAsNumber("mass");
        var residue = sequence[position - 1];
        var id = PepXmlModificationId.AminoAcidModificationId(residue, mass);
        return new PeptideModificationWithMass(position, mass - residue.ResidueMass(),
          modificationTable.Contains(id) ? modificationTable[id].Description : null);
      }).ToList();
      // Score is the value of the first search_score whose name is in scoreNames; First throws
      // InvalidOperationException when none matches. Each modification is written as position,
      // description and signed delta with four decimals. A missing description leaves a double
      // space that Replace collapses, so position 5, null, 57.02146 becomes "5: (+57.0215)".
      // Proteins lists the hit's own protein first, then each alternative_protein in document
      // order.
      return new PeptideSearchHit
      {
        { "Titles", titles },
        { "Sequence", sequence },
        { "Score", hit.Elements(pepXml + "search_score")
          .First(element => scoreNames.Contains(element.RequiredAttribute("name").Value))
          .RequiredAttributeAsNumber("value") },
        { "NeutralMass", neutralMassValidator.ValidateNeutralMass(sequence, modifications,
          hit.RequiredAttributeAsNumber("calc_neutral_pep_mass")) },
        { "Modifications", modifications.Select(modification => string.Format(CultureInfo.InvariantCulture,
          "{0}: {1} ({2:+0.0000;-0.0000})", modification.Position, modification.Description, modification.DeltaMass)
          .Replace("  ", " ")).ToArray() },
        { "Proteins", new[] { hit }.Concat(hit.Elements(pepXml + "alternative_protein"))
          .Select(element => element.RequiredAttribute("protein").Value).ToArray() }
      };
    }
  }

  /// <summary>
  /// As filled by ReadHit, Titles, Modifications and Proteins hold string arrays, Sequence a
  /// string, and Score and NeutralMass doubles.
  /// </summary>
  public class PeptideSearchHit : Dictionary<string, object>
  {
  }

  public static class Masses
  {
    private const double Water = 18.010565;
    private const string Residues = "GASPVTCLINDQKEMHFRYW";
    private static readonly double[] residueMasses =
    {
      57.02146, 71.03711, 87.03203, 97.05276, 99.06841, 101.04768, 103.00919, 113.08406, 113.08406, 114.04293,
      115.02694, 128.05858, 128.09496, 129.04259, 131.04049, 137.05891, 147.06841, 156.10111, 163.06333, 186.07931
    };

    public static double ResidueMass(this char residue)
    {
      return residueMasses[Residues.IndexOf(residue)];
    }

    /// <summary>
    /// Adds water to the summed residue masses and the modification deltas. PEPSCK sums to
    /// 641.28429, plus water gives 659.29486, and adding deltas 79.96596 and 57.02146 gives
    /// 796.28227.
    /// </summary>
    public static double MonoisotopicProteinMass(this string sequence, IEnumerable<PeptideModificationWithMass> modifications)
    {
      return sequence.Sum(residue => residue.ResidueMass()) + Water + modifications.Sum(modification => modification.DeltaMass);
    }
  }

  public class MassCharge
  {
    private const double Proton = 1.007276;
    private readonly double mz;

    private MassCharge(double mz)
    {
      this.mz = mz;
    }

    /// <summary>
    /// MH+ already carries one proton, so charge - 1 more are added before dividing. MH+ 1001.0 at
    /// charge 2 gives (1001.0 + 1.007276) / 2 = 501.003638, and charge 1 returns MH+ unchanged.
    /// </summary>
    public static MassCharge FromMHPlus(double mhPlus, int charge)
    {
      return new MassCharge((mhPlus + (charge - 1) * Proton) / charge);
    }

    public double MZ { get { return mz; } }
  }
}
