// Stand-in for Unity Vector Graphics' SVGImage (older preview API, global namespace): a plain UI graphic.
public class SVGImage : UnityEngine.UI.MaskableGraphic { }
