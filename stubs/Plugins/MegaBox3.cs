// Stands in for the Mega mesh-deformation plug-in's bounding box type; nothing uses it beyond the type.
public class MegaBox3
{
}
