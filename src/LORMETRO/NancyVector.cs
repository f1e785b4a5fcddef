/*
 * Wraps a 2-, 3- or 4-component float vector, and its dimension field picks which Unity vector
 * type each operation uses. The backing fields mx to mw hold the values. The x, y, z and w setters
 * rebuild the cached MyVector2/3/4 copies, so the helpers and operators can pass them straight to
 * Unity's Vector2, Vector3 and Vector4 math. Dot, Cross, Lerp, Reflect, the vector * and /
 * operators, and equality require equal dimensions. When dimensions differ they call
 * ErrHand.ASSERT(false) and fall back to 0, false or a zero 2D vector. The + and - operators
 * instead size their result from the larger dimension.
 */
using System;
using UnityEngine;

namespace LORMETRO
{
public struct NancyVector
{
/// <summary>
/// Fields are assigned directly instead of through the setters, because a struct constructor must
/// assign every field before it may use this. The narrower caches are built from Vector4 values and
/// implicitly truncated to Vector3 and Vector2.
/// </summary>
public NancyVector(float px, float py, float pz, float pw)
{
	MyVector4 = new Vector4(px, py, pz, pw);
    MyVector3 = new Vector4(px, py, pz);
    MyVector2 = new Vector4(px, py);

	mx = px;
    my = py;
    mz = pz;
    mw = pw;

	dimension = 4;

	uniqueLuaID = -1;
}

public NancyVector(float px, float py, float pz)
{
	// Components a vector doesn't have are set to zero, which Length, LengthSq and the
	// mixed-dimension + and - rely on.
	MyVector4 = new Vector4(px, py, pz, 0);
    MyVector3 = new Vector4(px, py, pz);
    MyVector2 = new Vector4(px, py);

	mx = px;
    my = py;
    mz = pz;
    mw = 0.0f;

	dimension = 3;

	uniqueLuaID = -1;
}

public NancyVector(float px, float py)
{
	MyVector4 = new Vector4(px, py, 0, 0);
    MyVector3 = new Vector4(px, py, 0);
    MyVector2 = new Vector4(px, py);

	mx = px;
    my = py;
    mz = 0.0f;
    mw = 0.0f;

	dimension = 2;

	uniqueLuaID = -1;
}

#region input-output
/// <summary>
/// Backing components; the properties below keep the cached Unity vectors in step with them.
/// </summary>
private float mx, my, mz, mw;
public float x{
	set{
		mx = value;
		// The getters used for the other components read the backing fields, so each setter
		// rebuilds the caches from current values. The z and w setters leave the narrower caches
		// alone because those don't hold them.
		MyVector4 = new Vector4(value, y, z, w);
		MyVector3 = new Vector4(value, y, z);
		MyVector2 = new Vector4(value, y);
	}
	get { return mx; }
}

public float y {
	set {
		my = value;
        MyVector4 = new Vector4(x, value, z, w);
		MyVector3 = new Vector4(x, value, z);
        MyVector2 = new Vector4(x, value);
	}
	get { return my; }
}

public float z {
	set{
		mz = value;
		MyVector4 = new Vector4(x, y, value, w);
		MyVector3 = new Vector4(x, y, value);
	}
	get { return mz; }
}

public float w {
	set {
		mw = value;
		MyVector4 = new Vector4(x, y, z, value);
	}
	get { return mw; }
}

/// <summary>
/// Selects which cache and which Unity type each dimension-dependent operation uses. It is public,
/// and the arithmetic operators overwrite it on their results.
/// </summary>
public int dimension;
private Vector4 MyVector4;
private Vector3 MyVector3;
private Vector2 MyVector2;
#endregion

#region functions
/// <summary>
/// A static helper, not an override of object.ToString. It prints only the components of the
/// vector's dimension, so a 3D vector prints through Vector3.ToString.
/// </summary>
public static string ToString(NancyVector v)
{
	if (v.dimension == 2) {
		return v.MyVector2.ToString();
	}
	else if (v.dimension == 3)
	{
        return v.MyVector3.ToString();
	}
	else if (v.dimension == 4)
	{
        return v.MyVector4.ToString();
	}
	else ErrHand.ASSERT(false);
	return null;
}

public static float Dot (NancyVector v1, NancyVector v2)
{
	// Vectors of different dimension are rejected rather than padded: dotting a 2D with a 3D
	// vector yields 0 after the assert.
	if (v1.dimension != v2.dimension) {
		ErrHand.ASSERT(false);
		return 0; }
	
	if (v1.dimension == 2) {
		return Vector2.Dot(v1.MyVector2, v2.MyVector2);}
	
	else if (v1.dimension == 3) {
		return Vector3.Dot(v1.MyVector3, v2.MyVector3);}
	
	else if (v1.dimension == 4) {
		return Vector4.Dot(v1.MyVector4, v2.MyVector4);}

	ErrHand.ASSERT(false);
	return 0;
}

public static NancyVector Cross(NancyVector v1, NancyVector v2)
{
	if (v1.dimension != v2.dimension) {
		ErrHand.ASSERT(false);
		return new NancyVector(0,0);}

	// Only 3D vectors have a cross product here; 2D and 4D inputs fall through to the assert.
	if (v1.dimension == 3) {
		Vector3 result = Vector3.Cross(v1.MyVector3, v2.MyVector3);
		return new NancyVector(result.x, result.y, result.z);}

	ErrHand.ASSERT(false);
	return new NancyVector(0,0);
}

public static NancyVector Norm(NancyVector v)
{
	// Reads the properties rather than the caches and returns a vector of the same dimension, with
	// uniqueLuaID reset to -1 by the constructor.
	if (v.dimension == 2) {
		Vector2 result = new Vector2(v.x, v.y).normalized;
		return new NancyVector (result.x, result.y);}
	
	else if (v.dimension == 3) {
		Vector3 result = new Vector3(v.x, v.y, v.z).normalized;
		return new NancyVector (result.x, result.y, result.z); }
	
	else if (v.dimension == 4) {
		Vector4 result = new Vector4(v.x, v.y, v.z, v.w).normalized;
		return new NancyVector (result.x, result.y, result.z, result.w);}

	ErrHand.ASSERT(false);
	return new NancyVector(0,0);
}

/// <summary>
/// Delegates to Unity's Lerp of the matching size, which clamps s to the 0..1 range, so s = 1.5
/// returns v2.
/// </summary>
public static NancyVector Lerp(NancyVector v1, NancyVector v2, float s)
{
	if (v1.dimension != v2.dimension) {
		ErrHand.ASSERT(false);
		return new NancyVector(0,0);}

	if (v1.dimension == 2) {
		Vector2 result = Vector2.Lerp(v1.MyVector2, v2.MyVector2, s);
		return new NancyVector(result.x, result.y);}

	else if (v1.dimension == 3) {
		Vector3 result = Vector3.Lerp(v1.MyVector3, v2.MyVector3, s);
		return new NancyVector(result.x, result.y, result.z);}

	else if (v1.dimension == 4) {
		Vector4 result = Vector4.Lerp(v1.MyVector4, v2.MyVector4, s);
		return new NancyVector(result.x, result.y, result.z, result.w);}

	ErrHand.ASSERT(false);
	return new NancyVector(0,0);
}

public static NancyVector Reflect(NancyVector v1, NancyVector v2)
{
	if (v1.dimension != v2.dimension) {
		ErrHand.ASSERT(false);
		return new NancyVector(0,0);}

	// Only 3D is handled; v2 is passed to Vector3.Reflect as the normal that v1 is mirrored about.
	if (v1.dimension == 3) {
		Vector3 result = Vector3.Reflect(v1.MyVector3, v2.MyVector3);
		return new NancyVector(result.x, result.y, result.z);}

	ErrHand.ASSERT(false);
	return new NancyVector(0,0);
}

/// <summary>
/// Coord applies the translation part of `m`; Normal, a direction, leaves it out (w=0).
/// </summary>
public static NancyVector TransformCoord(NancyVector v, NancyTRS m)
{
    return v.Transform(m);
}

public static NancyVector TransformNormal(NancyVector v, NancyTRS m)
{ 
    Vector4 r = m.affine * new Vector4(v.x, v.y, v.z, 0);
    // Copying v keeps its dimension, w and uniqueLuaID. Only x, y and z are overwritten, through
    // the setters, so the caches follow.
    NancyVector result = v;
    result.x = r.x; result.y = r.y; result.z = r.z;
    return result;
}

public static float Length(NancyVector v)
{
	// Uses all four components regardless of dimension, which works because the constructors zero
	// the components a vector doesn't have.
	Vector4 v4 = new Vector4(v.x, v.y, v.z, v.w);
	return v4.magnitude;
}
public static float LengthSq(NancyVector v)
{
	Vector4 v4 = new Vector4(v.x, v.y, v.z, v.w);
	return v4.sqrMagnitude;
}
#endregion

#region methods
public bool IsIn(NancyRect rect) {
    // Both coordinates are converted with NancyMath.ToInt32 before they are compared with the
    // integer rect edges.
    int tx = NancyMath.ToInt32(x);
    int ty = NancyMath.ToInt32(y);

    int l = tx - rect.left;
    int r = tx - rect.right;
    int t = ty - rect.top;
    int b = ty - rect.bottom;

    // Horizontally, left is inclusive and right exclusive. Vertically, either orientation is
    // accepted. With top 0 and bottom 10, y = 0 passes and y = 10 fails. With top 10 and bottom 0,
    // y = 10 passes and y = 0 fails.
    bool hor = l >= 0 && r < 0;
    bool ver = (t >= 0 && b < 0) || (t <= 0 && b > 0);
    return hor && ver;
}

public NancyVector Transform(NancyTRS m)
{
	// The vector is treated as a point with fourth component 1, so the translation in m.affine
	// applies. For a 4D vector the incoming w is ignored and the result's w is set to 1. An
	// unknown dimension returns the vector unchanged.
	Vector4 v = new Vector4(mx, my, mz, 1);
	v = m.affine * v;
		
	if(dimension == 2){
		return new NancyVector(v.x, v.y);}
	
	else if(dimension == 3){
		return new NancyVector(v.x, v.y, v.z);}
	
	else if(dimension == 4){
		return new NancyVector(v.x, v.y, v.z, 1);}

	return this;
}

public NancyVector ZeroErrorCodes()
{
	// Only x and y are checked. Because this is a struct, the changes land on the variable the
	// method is called on, and the return value is a copy of it.
	if (NancyMath.IsErrorCode(x)) {
		this.x = 0;}
	
	if (NancyMath.IsErrorCode(y)) {
		this.y = 0;}
	
	return this;
}

public void Round()
{
	// Round and Floor change only x and y, leaving z and w as they are, and they mutate the
	// variable they are called on.
	this.x = Mathf.Round(x);
	this.y = Mathf.Round(y);
}

public void Floor()
{
	this.x = Mathf.Floor(x);
	this.y = Mathf.Floor(y);
}
#endregion

public static float Rad2Deg(){return 57.29578f;}

#region operators
public static NancyVector operator +(NancyVector a, NancyVector b)
{
	// The component count comes from the larger dimension, but the result takes a's dimension. A
	// 2D a plus a 3D b computes three sums and then reports dimension 2. A dimension outside 2 to
	// 4 yields a zero 2D vector.
	int dim = Math.Max(a.dimension, b.dimension);
    NancyVector result = new NancyVector(0, 0);

    if(dim == 2){
        result = new NancyVector(a.x + b.x, a.y + b.y);
		result.dimension = a.dimension;
    }
    else if(dim == 3){
        result = new NancyVector(a.x + b.x, a.y + b.y, a.z + b.z);
		result.dimension = a.dimension;
    }
	else if(dim == 4){
        result = new NancyVector(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        result.dimension = a.dimension;
    }
    return result;
}

public static NancyVector operator -(NancyVector a, NancyVector b)
{
	// Same dimension handling as +: a 3D a minus a 2D b subtracts b's zero z and keeps dimension
	// 3.
	int dim = Math.Max(a.dimension, b.dimension);
    NancyVector result = new NancyVector(0, 0);

    if(dim == 2){
        result = new NancyVector(a.x - b.x, a.y - b.y);
		result.dimension = a.dimension;
    }
    else if(dim == 3){
        result = new NancyVector(a.x - b.x, a.y - b.y, a.z - b.z);
		result.dimension = a.dimension;
    }
	else if(dim == 4){
        result = new NancyVector(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        result.dimension = a.dimension;
    }
    return result;
}

/// <summary>
/// Component-wise product, not a dot or cross product; mismatched dimensions assert and give a zero
/// 2D vector.
/// </summary>
public static NancyVector operator *(NancyVector a, NancyVector b)
{	
	if (a.dimension != b.dimension) {
		ErrHand.ASSERT(false);
		return new NancyVector(0, 0);}

    NancyVector result = new NancyVector(0, 0);

    if(a.dimension == 2){
		result = new NancyVector( a.x * b.x, a.y * b.y );
			result.dimension = b.dimension;}

    else if(a.dimension == 3){
        result = new NancyVector( a.x * b.x, a.y * b.y, a.z * b.z);
        result.dimension = b.dimension;}

    else if(a.dimension == 4){
        result = new NancyVector( a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
        result.dimension = b.dimension;}

    return result;
}

/// <summary>
/// Scales every component the vector has. Only the float-on-the-left form is declared here.
/// </summary>
public static NancyVector operator *(float a, NancyVector b)
{
    NancyVector result = new NancyVector(0, 0);
	
	if(b.dimension == 2){
        result = new NancyVector (a * b.x, a * b.y);
        result.dimension = b.dimension;}
	
	else if(b.dimension == 3){
        result = new NancyVector (a * b.x, a * b.y, a * b.z );
        result.dimension = b.dimension;}
	
	else if(b.dimension == 4){
        result = new NancyVector (a * b.x, a * b.y, a * b.z, a * b.w );
        result.dimension = b.dimension;}

	return result;
}

/// <summary>
/// Component-wise division. Float division by zero gives infinity or NaN rather than throwing, so
/// (4, 0) / (0, 0) gives (+infinity, NaN).
/// </summary>
public static NancyVector operator /(NancyVector a, NancyVector b)
{	
	if (a.dimension != b.dimension) {
		ErrHand.ASSERT(false);
		return new NancyVector(0, 0);}
	
	
    NancyVector result = new NancyVector(0, 0);

    if(a.dimension == 2){
		result = new NancyVector(a.x / b.x, a.y / b.y);
		result.dimension = a.dimension;}

    else if(a.dimension == 3){
        result = new NancyVector(a.x / b.x, a.y / b.y, a.z / b.z);
        result.dimension = a.dimension;}

    else if(a.dimension == 4){
        result = new NancyVector(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
        result.dimension = a.dimension;}

    return result;
}


/// <summary>
/// Divides each component by the scalar; the same float rules apply when a is 0.
/// </summary>
public static NancyVector operator /(NancyVector b, float a)
{
    NancyVector result = new NancyVector(0, 0);
	
	if(b.dimension == 2){
        result = new NancyVector (b.x / a, b.y / a);
        result.dimension = b.dimension;}
	
	else if(b.dimension == 3){
        result = new NancyVector (b.x / a, b.y / a, b.z / a );
        result.dimension = b.dimension;}
	
	else if(b.dimension == 4){
        result = new NancyVector (b.x / a, b.y / a, b.z / a, b.w / a);
        result.dimension = b.dimension;}

	return result;
}

public static NancyVector operator -(NancyVector a)
{
    NancyVector result = new NancyVector(0, 0);
	
	if (a.dimension == 2) {
		result = new NancyVector (-a.x, -a.y);
		result.dimension = a.dimension;}
	
	else if (a.dimension == 3) {
		result = new NancyVector (-a.x, -a.y, -a.z);
		result.dimension = a.dimension;}
	
	else if (a.dimension == 4) {
		result = new NancyVector (-a.x, -a.y, -a.z, -a.w);
		result.dimension = a.dimension;}
		
	return result;
}

/// <summary>
/// Compares the cached Unity vectors through static object.Equals, which boxes them and uses the
/// Unity type's Equals override rather than Unity's == operator. Different dimensions assert and
/// count as unequal, and a dimension outside 2 to 4 returns false.
/// </summary>
public static bool operator ==(NancyVector a, NancyVector b)
{	
	if (a.dimension != b.dimension) {
		ErrHand.ASSERT(false);
		return false;
	}
	bool result = false;
	
	if(a.dimension == 2){
		Vector2 v1 = a.MyVector2;
		Vector2 v2 = b.MyVector2;
		result = Equals (v1,v2);
		return result;
	}
	
	else if(a.dimension == 3){
		Vector3 v1 = a.MyVector3;
		Vector3 v2 = b.MyVector3;
		result = Equals(v1, v2);
		return result;
	}
	
	else if(a.dimension == 4){
		Vector4 v1 = a.MyVector4;
		Vector4 v2 = b.MyVector4;
		result = Equals (v1,v2);
		return result;
	}

	return result;
}

public static bool operator !=(NancyVector a, NancyVector b)
{
	// Mirrors ==, except that a dimension outside 2 to 4 returns true.
	if (a.dimension != b.dimension) {
		ErrHand.ASSERT(false);
		return true;
	}
	bool result = true;

	if(a.dimension == 2){
		Vector2 v1 = a.MyVector2;
		Vector2 v2 = b.MyVector2;
		result = Equals (v1,v2);
		return !result;
	}
	
	else if(a.dimension == 3){
		Vector3 v1 = a.MyVector3;
		Vector3 v2 = b.MyVector3;
		result = Equals (v1,v2);
		return !result;
	}
	
	else if(a.dimension == 4){
		Vector4 v1 = a.MyVector4;
		Vector4 v2 = b.MyVector4;
		result = Equals (v1,v2);
		return !result;
	}

	return result;
}
#endregion

/// <summary>
/// Set to -1 by every constructor and not otherwise changed in this struct.
/// </summary>
public int uniqueLuaID;
}
}
