/*
 * Turns a slider position into a 16:9 reference resolution for the canvas scaler, where slider
 * value 0 gives maxWidth and 1 gives minWidth.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Ivy
{
    public class ResolutionChangeSlider : MonoBehaviour
    {
        public Slider slider;
        public CanvasScaler canvasScaler;
        public int minWidth = 1280;
        public int maxWidth = 1920;

        public void Init()
        {
            // With the default widths and value 0.5: 0.5 * 640 + 1280 = 1600 wide, and 1600 /
            // (16/9) = 900 high.
            float width = (1f - slider.value) * (maxWidth - minWidth) + minWidth;
            float height = width / (16f / 9f);
            Vector2 resolution = new Vector2(width, height);
            canvasScaler.referenceResolution = resolution;
        }

        public void OnValueChanged()
        {
            Init();
        }
    }
}
