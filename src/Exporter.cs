/*
 * Base for exporters that write a circuit to a stream: subclasses implement ExportAsync for a set
 * of elements, the two-argument overload passes all of the circuit's elements, and DrawCircuit
 * paints the theme background and then each element.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CrossGraphics;

namespace Circuit
{
  public abstract class Exporter
  {
    public abstract Task ExportAsync(CirSim circuit, IEnumerable<CircuitElm> elms, Stream stream);

    public string DisplayName { get; set; }

    public string FileExtension { get; set; }

    public Task ExportAsync(CirSim circuit, Stream stream)
    {
      return ExportAsync(circuit, circuit.GetAllElements(), stream);
    }

    protected void DrawCircuit(CirSim circuit, IEnumerable<CircuitElm> elms, IGraphics g)
    {
      g.Clear(circuit.Theme.BackgroundColor);
      foreach (var elm in elms)
      {
        elm.Draw(g, 0, false, false, false);
      }
    }

    /// <summary>
    /// Lists the available exporters, HTML and SVG, as new instances on each enumeration.
    /// </summary>
    public static IEnumerable<Exporter> GetAll()
    {
      yield return new HtmlExporter();
      yield return new SvgExporter();
    }
  }
}
