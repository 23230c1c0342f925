// AutoCAD stand-in: Autodesk.AutoCAD.Geometry, with real math (column vectors, translation in the last column).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
	public struct Point2d
	{
		public Point2d(double x, double y) { X = x; Y = y; }
		public double X { get; }
		public double Y { get; }
	}

	public struct Vector2d
	{
		public Vector2d(double x, double y) { X = x; Y = y; }
		public double X { get; }
		public double Y { get; }
	}

	public struct Vector3d
	{
		public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public double X { get; }
		public double Y { get; }
		public double Z { get; }
		public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
		public Vector3d MultiplyBy(double f) => new Vector3d(X * f, Y * f, Z * f);
		public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
		public Vector3d GetNormal() => Length == 0 ? this : MultiplyBy(1 / Length);
		public Vector3d TransformBy(Matrix3d m) => new Vector3d(m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z, m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z, m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z);
		public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3d YAxis => new Vector3d(0, 1, 0);
		public static Vector3d ZAxis => new Vector3d(0, 0, 1);
	}

	public struct Point3d
	{
		public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public double X { get; }
		public double Y { get; }
		public double Z { get; }
		public static Point3d Origin => new Point3d(0, 0, 0);
		public Point3d TransformBy(Matrix3d m) => new Point3d(m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3], m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3], m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
		public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
		public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
	}

	public struct CoordinateSystem3d
	{
		public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
		{
			Origin = origin; Xaxis = xAxis; Yaxis = yAxis;
		}
		public Point3d Origin { get; }
		public Vector3d Xaxis { get; }
		public Vector3d Yaxis { get; }
		public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
	}

	/// <summary>4x4 matrix acting on column vectors: m[row, column], translation in column 3.</summary>
	public struct Matrix3d
	{
		private readonly double[] e;

		public Matrix3d(double[] data)
		{
			e = (double[])data.Clone();
		}

		public double this[int row, int column] => e == null ? (row == column ? 1 : 0) : e[row * 4 + column];

		public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

		public double[] ToArray()
		{
			double[] a = new double[16];
			for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4];
			return a;
		}

		public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

		public static Matrix3d Scaling(double f, Point3d c) => Displacement(c.GetAsVector()) * new Matrix3d(new double[] { f, 0, 0, 0, 0, f, 0, 0, 0, 0, f, 0, 0, 0, 0, 1 }) * Displacement(c.GetAsVector().MultiplyBy(-1));

		/// <summary>Rotation about an axis through a point (right hand rule).</summary>
		public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
		{
			Vector3d u = axis.GetNormal();
			double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
			Matrix3d r = new Matrix3d(new double[] {
				t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
				t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
				t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
				0, 0, 0, 1 });
			return Displacement(center.GetAsVector()) * r * Displacement(center.GetAsVector().MultiplyBy(-1));
		}

		public CoordinateSystem3d CoordinateSystem3d =>
			new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]), new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]));

		public static Matrix3d operator *(Matrix3d a, Matrix3d b)
		{
			double[] r = new double[16];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
				{
					double s = 0;
					for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
					r[i * 4 + j] = s;
				}
			return new Matrix3d(r);
		}

		/// <summary>General inverse by Gauss-Jordan elimination with partial pivoting.</summary>
		public Matrix3d Inverse()
		{
			double[,] a = new double[4, 8];
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++) { a[i, j] = this[i, j]; a[i, j + 4] = i == j ? 1 : 0; }
			for (int c = 0; c < 4; c++)
			{
				int p = c;
				for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
				if (Math.Abs(a[p, c]) < 1e-300) throw new InvalidOperationException("Matrix is singular");
				for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
				double d = a[c, c];
				for (int j = 0; j < 8; j++) a[c, j] /= d;
				for (int r = 0; r < 4; r++)
				{
					if (r == c) continue;
					double f = a[r, c];
					for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
				}
			}
			double[] res = new double[16];
			for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) res[i * 4 + j] = a[i, j + 4];
			return new Matrix3d(res);
		}

		public bool IsEqualTo(Matrix3d m)
		{
			for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (Math.Abs(this[i, j] - m[i, j]) > 1e-10) return false;
			return true;
		}

		public static bool operator ==(Matrix3d a, Matrix3d b) => a.IsEqualTo(b);
		public static bool operator !=(Matrix3d a, Matrix3d b) => !a.IsEqualTo(b);
		public override bool Equals(object obj) => obj is Matrix3d m && IsEqualTo(m);
		public override int GetHashCode() => 0;
	}

	/// <summary>
	/// Matrix2d has no elements here, unlike AutoCAD's Matrix2d, which is a 3x3 transformation
	/// matrix with its own members.
	/// </summary>
	public struct Matrix2d { }

	public class Point3dCollection : List<Point3d>
	{
		public Point3dCollection() { }
		public Point3dCollection(Point3d[] points) : base(points) { }
	}

	public class Vector3dCollection : List<Vector3d> { }
	public class UInt32Collection : List<uint> { }
	public class IntPtrCollection : List<IntPtr> { }
	public class Curve2dCollection : List<object> { }
	/// <summary>
	/// Curve3d has no members here, unlike AutoCAD's Curve3d, which is the abstract base of the 3D
	/// curve classes and carries their shared evaluation members.
	/// </summary>
	public class Curve3d { }

	public class IntegerCollection : IEnumerable<int>
	{
		private readonly List<int> items = new List<int>();
		public IntegerCollection() { }
		public IntegerCollection(int[] values) { items.AddRange(values); }
		public int Count => items.Count;
		public int this[int index] => items[index];
		public void Add(int value) { items.Add(value); }
		public IntegerCollectionEnumerator GetEnumerator() => new IntegerCollectionEnumerator(items);
		IEnumerator<int> IEnumerable<int>.GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
	}

	public class IntegerCollectionEnumerator
	{
		private readonly List<int> items;
		private int index = -1;
		internal IntegerCollectionEnumerator(List<int> list) { items = list; }
		public int Current => items[index];
		public bool MoveNext() => ++index < items.Count;
	}
}
