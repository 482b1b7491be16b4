/*
 * Integer 2D coordinate with value equality. == compares both components, Equals accepts only
 * boxed Points, and GetHashCode combines x and y so that equal points hash alike when used as
 * dictionary keys.
 */
namespace ColorMatch.Util
{
	public struct Point
	{
		public int x;
		public int y;

		public Point(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public static bool operator ==(Point p1, Point p2)
		{
			return p1.x == p2.x && p1.y == p2.y;
		}

		public static bool operator !=(Point p1, Point p2)
		{
			return !(p1 == p2);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Point))
			{
				return false;
			}

			var point = (Point)obj;
			return this == point;
		}

		public override int GetHashCode()
		{
			var hashCode = 1502939027;
			hashCode = hashCode * -1521134295 + x.GetHashCode();
			hashCode = hashCode * -1521134295 + y.GetHashCode();
			return hashCode;
		}

		public override string ToString()
		{
			return string.Format($"{nameof(Point)} ({x},{y})");
		}
	}
}
