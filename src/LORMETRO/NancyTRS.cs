/*
 * Wraps a Unity 4x4 matrix as a transform: static factories build pure translation, z-axis
 * rotation or scale matrices with Matrix4x4.TRS, operator* composes them, Inverse inverts one, and
 * GetTRS reads translation, angle and scale back out. Values made through the private constructor
 * carry uniqueLuaID -1. Equality compares the 16 matrix entries exactly and ignores uniqueLuaID.
 */
namespace LORMETRO
{
	public struct NancyTRS
	{
		public int			uniqueLuaID;
		public
		UnityEngine.Matrix4x4 affine;

		private NancyTRS(UnityEngine.Matrix4x4 matrix)
		{
			affine = matrix;
			uniqueLuaID = -1;
		}

		public static NancyTRS identity = new NancyTRS(UnityEngine.Matrix4x4.identity);

		public struct TRS
		{
			public NancyVector		 t;
			public float             r;
			public NancyVector		 s;
			public TRS(NancyVector parmT, float parmR, NancyVector parmS)
			{
				t = parmT;
				r = parmR;
				s = parmS;
			}
		};

		/// <summary>
		/// Recovers translation, rotation in degrees and scale by transforming a unit square
		/// centred on the origin. Scale is the length of the transformed sides, so it carries no
		/// mirror sign. Translation z is always 0.
		/// </summary>
		public TRS GetTRS()
		{
			UnityEngine.Vector4 ptL = new UnityEngine.Vector4(-0.5f, -0.5f, 0.0f, 1.0f);
			UnityEngine.Vector4 ptU = new UnityEngine.Vector4(-0.5f, +0.5f, 0.0f, 1.0f);
			UnityEngine.Vector4 ptR = new UnityEngine.Vector4(+0.5f, +0.5f, 0.0f, 1.0f);
			UnityEngine.Vector4 ptD = new UnityEngine.Vector4(+0.5f, -0.5f, 0.0f, 1.0f);
			// mL, mD and mU are the images of the bottom-left, bottom-right and top-left corners,
			// so mD - mL and mU - mL are the images of the unit x and y edges.
			UnityEngine.Vector4 mL = affine * ptL;
			UnityEngine.Vector4 mU = affine * ptU;
			UnityEngine.Vector4 mD = affine * ptD;
			UnityEngine.Vector4 dR = mD - mL;	// r as a direction vector
			// For R(pi/2) the x edge maps to (0, 1) and Atan2(1, 0) gives 90 degrees.
			float angle = NancyMath.Rad2Deg() * UnityEngine.Mathf.Atan2(dR.y, dR.x);
			// A mirrored S(-2, 3) still gives x scale 2; the sign shows up as an angle of 180
			// instead.
			NancyVector scale = new NancyVector((mD - mL).magnitude, (mU - mL).magnitude, 1.0f);
			return new TRS(new NancyVector(affine.m03, affine.m13, 0.0f), angle, scale);
		}

		public static NancyTRS T(float x, float y)
		{
			return new NancyTRS(UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(x, y, 0.0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(1.0f, 1.0f, 1.0f)));
		}

		public static NancyTRS T(float x, float y, float z)
		{
			return new NancyTRS(UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(x, y, z), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(1.0f, 1.0f, 1.0f)));
		}

		/// <summary>
		/// Quaternion.Euler takes degrees, so the radian argument is converted; the rotation is
		/// about z only.
		/// </summary>
		public static NancyTRS R(float radians)
		{
			return new NancyTRS(UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0.0f, 0.0f, 0.0f), UnityEngine.Quaternion.Euler(0.0f, 0.0f, radians * NancyMath.Rad2Deg()), new UnityEngine.Vector3(1.0f, 1.0f, 1.0f)));
		}

		public static NancyTRS S(float x, float y)
		{
			return new NancyTRS(UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0.0f, 0.0f, 0.0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(x, y, 1.0f)));
		}

		public static NancyTRS S(float x, float y, float z)
		{
			return new NancyTRS(UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(0.0f, 0.0f, 0.0f), UnityEngine.Quaternion.identity, new UnityEngine.Vector3(x, y, z)));
		}

		public static NancyTRS Inverse(NancyTRS a)
		{
			return new NancyTRS(a.affine.inverse);
		}

		public static bool     operator==(NancyTRS a, NancyTRS b)
		{
			// The comparison is exact, so two transforms built by different routes that differ
			// only by float rounding are unequal.
			if (a.affine.m00 == b.affine.m00 &&
				a.affine.m01 == b.affine.m01 &&
				a.affine.m02 == b.affine.m02 &&
				a.affine.m03 == b.affine.m03 &&

				a.affine.m10 == b.affine.m10 &&
				a.affine.m11 == b.affine.m11 &&
				a.affine.m12 == b.affine.m12 &&
				a.affine.m13 == b.affine.m13 &&

				a.affine.m20 == b.affine.m20 &&
				a.affine.m21 == b.affine.m21 &&
				a.affine.m22 == b.affine.m22 &&
				a.affine.m23 == b.affine.m23 &&

				a.affine.m30 == b.affine.m30 &&
				a.affine.m31 == b.affine.m31 &&
				a.affine.m32 == b.affine.m32 &&
				a.affine.m33 == b.affine.m33) return true;
			else return false;
		}

		public static bool     operator!=(NancyTRS a, NancyTRS b)
		{
			if (a == b)
				return false;
			else
				return true;
		}

		/// <summary>
		/// Transposing both operands and the product gives (A^T B^T)^T = B A, so a * b applies a
		/// first and b second: T(1, 0) * S(2, 2) sends the origin to (1, 0), then to (2, 0).
		/// </summary>
		public static NancyTRS operator*(NancyTRS a, NancyTRS b)
		{
			return new NancyTRS((a.affine.transpose * b.affine.transpose).transpose);
		}
	}
}
