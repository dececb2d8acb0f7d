// Stand-in for the Procedural UI Image asset: ProceduralImage is an Image (its ModifierID attribute is in src).
namespace UnityEngine.UI.ProceduralImage
{
    public class ProceduralImage : Image { }
}
