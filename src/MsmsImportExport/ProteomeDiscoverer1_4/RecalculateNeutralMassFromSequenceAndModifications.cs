namespace ProteomeDiscoverer1_4
{
  #region using

  using System.Collections.Generic;
  using MsmsImportExport;

  #endregion

  /// <summary>
  /// Implement <see cref="IValidatePepXmlNeutralMasses"/> interface to recalculate the neutralMass of a peptide from its sequence and
  /// modifications mass values.
  /// </summary>
  public class RecalculateNeutralMassFromSequenceAndModifications : IValidatePepXmlNeutralMasses
  {
    /// <summary>
    /// <see cref="IValidatePepXmlNeutralMasses.ValidateNeutralMass"/>
    /// </summary>
    public double ValidateNeutralMass(string peptideSequence, IEnumerable<PeptideModificationWithMass> modifications,
      double neutralMassFromPepXml)
    {
      // The pepXml neutral mass is ignored; the result is always recomputed from the sequence and
      // the modification masses.
      return peptideSequence.MonoisotopicProteinMass(modifications);
    }
  }
}
