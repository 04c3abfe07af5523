using System.Collections.Generic;
using System.Drawing;

namespace CrossGraphics
{
    /// <summary>
    /// A closed outline; the last point joins the first when it is filled or stroked.
    /// </summary>
    public class Polygon
    {
        public Polygon()
        {
            Points = new List<PointF>();
        }

        public List<PointF> Points { get; private set; }

        public int Count
        {
            get { return Points.Count; }
        }

        public void AddPoint(PointF p)
        {
            Points.Add(p);
        }

        public void AddPoint(float x, float y)
        {
            Points.Add(new PointF(x, y));
        }

        public void Clear()
        {
            Points.Clear();
        }
    }
}
