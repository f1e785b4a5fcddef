/// <summary>
/// Two options for the normal method: Unity or Mega.
/// </summary>
public enum MegaNormalMethod
{
	Unity,
	Mega,
}
