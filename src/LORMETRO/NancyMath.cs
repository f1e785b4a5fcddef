/*
 * Stateless static helpers for interpolation, rounding, clamping, rectangle overlap, NaN/infinity
 * checks and integer division; no method keeps state, so they can be called in any order.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace LORMETRO {
	public static class NancyMath
	{

		/// <summary>
		/// 線形補完
		/// </summary>
		public static float Lerp(float f1, float f2, float t)
		{
			return f1 + (f2-f1)*t;	
		}

		/// <summary>
		/// Rounds half away from zero: 2.5 gives Floor(3.0) = 3 and -2.5 gives Ceiling(-3.0) = -3;
		/// zero takes the else branch and still yields 0.
		/// </summary>
		public static int ToInt32(float f)
		{
			if(f > 0.0f){
				return (int)Math.Floor(f + 0.5f);
			}else{
				return (int)Math.Ceiling(f - 0.5f);
			}
		}

		/// <summary>
		/// 浮動小数点型の値を範囲内を切り詰める
		/// </summary>
		public static float Clamp(float min, float val, float max)
		{
			if(val < min)  return min;
			if(val > max)  return max;
			return val;
		}

		/// <summary>
		/// 整数型の値を範囲内を切り詰める
		/// </summary>
		public static int Clamp(int min, int val, int max)
		{
			if(val < min)  return min;
			if(val > max)  return max;
			return val;
		}

		/// <summary>
		/// 与えられた矩形が重なっているか
		/// 重なっているならoutRectを設定する
		/// </summary>
		public static bool IntersectRect(ref NancyRect outRect, NancyRect r1, NancyRect r2)
		{
			// 片方が他方を上下左右に完全に分離しているかどうか調べる

			if(r1.left	> r2.right)		return false;
			// The comparisons are strict, so rectangles whose edges only touch still count as
			// overlapping.
			if(r2.left	> r1.right)	return false;
			if(r1.right	< r2.left)		return false;
			if(r2.right	< r1.left)		return false;

			if(r1.top		> r2.bottom)		return false;
			if(r2.top		> r1.bottom)	return false;
			if(r1.bottom	< r2.top)		return false;
			if(r2.bottom	< r1.top)		return false;


			// trueならば交わっているので交わっている矩形を求める
			// 交わり矩形の幅は、左端と右端の値の中心にある値が幅になっている
			// 高さも同様

			List<int> xEdges = new List<int>();
			List<int> yEdges = new List<int>();
			xEdges.Add(r1.left);
			xEdges.Add(r2.left);
			xEdges.Add(r1.right);
			xEdges.Add(r2.right);

			yEdges.Add(r1.top);
			yEdges.Add(r2.top);
			yEdges.Add(r1.bottom);
			yEdges.Add(r2.bottom);

			// Once two intervals overlap, the middle two sorted edges bound the overlap, e.g. x
			// ranges 0..10 and 4..20 sort to 0,4,10,20, giving 4..10.
			xEdges.Sort();
			yEdges.Sort();

			outRect.left = xEdges[1];
			outRect.right = xEdges[2];
			outRect.top = yEdges[1];
			outRect.bottom = yEdges[2];

			return true;
		}

		/// <summary>
		/// double型の値が誤った値(NaN or Infinity)かどうか
		/// </summary>
		public static bool IsErrorCode(double val)
		{
			return double.IsNaN(val) || double.IsInfinity(val);
		}

		/// <summary>
		/// 割って浮動小数点にして返す
		/// </summary>
		public static float DivideF(int numerator, int denominator)
		{
			// Casting both operands first keeps the fraction (1/2 gives 0.5); a zero denominator
			// yields infinity or NaN, which IsErrorCode detects.
			return (float)numerator / (float)denominator;
		}

		public static double Abs(double x)
		{
			return System.Math.Abs(x);
		}

		public static float Rad2Deg()
		{
			return NancyVector.Rad2Deg();
		}
	}
	
}
