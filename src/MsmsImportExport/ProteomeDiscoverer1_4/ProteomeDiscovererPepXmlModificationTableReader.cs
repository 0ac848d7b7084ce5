/*
 * Builds the pepXml modification table from the search parameters that name variable
 * modifications. Each parameter value becomes one modification per residue it lists. Parameters
 * whose value does not fit the description / delta / residue list text are skipped without error.
 */
namespace ProteomeDiscoverer1_4
{
  #region using

  using System.Globalization;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Xml.Linq;
  using MsmsImportExport;

  #endregion

  /// <summary>
  /// Collects all variable modifications from the search summary element
  /// into modification table.
  /// </summary>
  public class ProteomeDiscovererPepXmlModificationTableReader : IReadPepXmlModificationTable
  {
    /// <summary>
    /// Accepts names made of DynModification_ or DynamicModification followed by one or more
    /// digits, such as DynModification_1.
    /// </summary>
    private static readonly Regex variableModificationNamePattern = new Regex(
      @"^(?:DynModification_|DynamicModification)[0-9]+$", RegexOptions.Compiled);

    /// <summary>
    /// Expects a value like "Oxidation / +15.995 Da (M)" or "Phospho / +79.966 Da (S, T)". The
    /// delta needs an explicit sign, and residues are single capital letters separated by comma and
    /// space.
    /// </summary>
    private static readonly Regex modificationFormat = new Regex(
      @"^(?<desc>[^/]+) / (?<delta>[-+][0-9\.]+) Da \((?<residues>[A-Z](, [A-Z])*)\)$", RegexOptions.Compiled);

    /// <summary>
    /// <see cref="IReadPepXmlModificationTable.ReadModifications"/>
    /// </summary>
    public void ReadModifications(XElement searchSummaryElement, PepXmlModificationTable modificationTable)
    {
      searchSummaryElement.Elements(PepXmlFormat.SearchParameterElement)
        .Where(el => variableModificationNamePattern.IsMatch(el.RequiredAttribute(PepXmlFormat.SearchParameterNameAttribute).Value))
        .Select(el => modificationFormat.Match(el.RequiredAttribute(PepXmlFormat.SearchParameterValueAttribute).Value))
        .Where(match => match.Success)
        .SelectMany(match =>
        {
          // Removing the separators leaves one character per residue, so "S, T" becomes "ST" and
          // yields two modifications with the same delta.
          var residues = match.Groups["residues"].Value.Replace(", ", "");
          var deltaMass = double.Parse(match.Groups["delta"].Value, CultureInfo.InvariantCulture);
          return residues.Select(residue =>
          {
            // The total mass is the unmodified residue mass plus the delta, and it also feeds the
            // modification id.
            var totalMass = residue.ResidueMass() + deltaMass;
            return new PepXmlModification(PepXmlModificationId.AminoAcidModificationId(residue, totalMass), deltaMass,
              totalMass, match.Groups["desc"].Value);
          });
        })
        .ToList()
        .ForEach(modificationTable.Add);
    }
  }
}
