// Stands in for Progenesis QI: runs the plug-in's import methods and prints the hits.
namespace Host
{
  #region using

  using System;
  using System.Collections.Generic;
  using System.ComponentModel.Composition.Hosting;
  using System.Linq;

  #endregion

  public static class Program
  {
    [STAThread]
    public static void Main()
    {
      var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
      foreach (var method in container.GetExports<Func<IEnumerable<IDictionary<string, object>>>, IDictionary<string, object>>(
        "Nonlinear.Rothbury.Lcms.ProteinIdImportMethod"))
      {
        Console.WriteLine(method.Metadata["Title"]);
        foreach (var hit in method.Value() ?? new IDictionary<string, object>[0])
          Console.WriteLine(string.Join("; ", hit.Select(pair =>
            pair.Key + "=" + string.Join(", ", pair.Value as object[] ?? new[] { pair.Value }))));
      }
    }
  }
}
