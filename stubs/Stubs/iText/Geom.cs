// Stand-in for iText 7 iText.Kernel.Geom (not served here): rectangles, page sizes, vectors, matrices and line segments in PDF user space.
namespace iText.Kernel.Geom;

/// <summary>An axis-aligned rectangle given by its lower-left corner, width and height.</summary>
public class Rectangle
{
    private readonly float x, y, width, height;

    public Rectangle(float x, float y, float width, float height)
    {
        this.x = x; this.y = y; this.width = width; this.height = height;
    }

    public float GetX() => x;
    public float GetY() => y;
    public float GetWidth() => width;
    public float GetHeight() => height;
}

/// <summary>A page box; the same as a rectangle, made for new pages.</summary>
public class PageSize : Rectangle
{
    public PageSize(float width, float height) : base(0, 0, width, height) { }

    public PageSize(Rectangle box) : base(box.GetX(), box.GetY(), box.GetWidth(), box.GetHeight()) { }
}

/// <summary>A 3x3 affine matrix [a b 0; c d 0; e f 1], as in a PDF cm operator.</summary>
public class Matrix
{
    internal readonly float A, B, C, D, E, F;

    internal Matrix(float a, float b, float c, float d, float e, float f)
    {
        A = a; B = b; C = c; D = d; E = e; F = f;
    }
}

/// <summary>A point in homogeneous coordinates (x, y, 1).</summary>
public class Vector
{
    private readonly float[] values;

    public Vector(float x, float y, float z) => values = [x, y, z];

    public float Get(int index) => values[index];

    /// <summary>The row vector times the matrix: maps a point through the transformation.</summary>
    public Vector Cross(Matrix by)
    {
        float x = values[0], y = values[1], z = values[2];
        return new Vector(x * by.A + y * by.C + z * by.E, x * by.B + y * by.D + z * by.F, z);
    }
}

/// <summary>A straight segment between two points.</summary>
public class LineSegment
{
    private readonly Vector start, end;

    internal LineSegment(Vector startPoint, Vector endPoint)
    {
        start = startPoint; end = endPoint;
    }

    /// <summary>The smallest axis-aligned rectangle holding both end points.</summary>
    public Rectangle GetBoundingRectangle()
    {
        float x1 = Math.Min(start.Get(0), end.Get(0)), x2 = Math.Max(start.Get(0), end.Get(0));
        float y1 = Math.Min(start.Get(1), end.Get(1)), y2 = Math.Max(start.Get(1), end.Get(1));
        return new Rectangle(x1, y1, x2 - x1, y2 - y1);
    }
}
