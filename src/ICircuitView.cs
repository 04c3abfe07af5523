/*
 * View contract: redrawing, opening subcircuits by path, and showing or hiding the element and
 * selection editors.
 */
using CrossGraphics;

namespace Circuit
{
    public interface ICircuitView
    {
        CirSim Circuit { get; }
        void RedrawCircuit();
        void RedrawInter();
        bool OpenSubcircuit(string path);
        void ShowElementEditor(CircuitElm circuitElm);
        void ShowSelectionEditMenu(CanvasTouch selAreaTouch, bool touchingElement);
        void HideSelectionEditMenu();
    }
}
