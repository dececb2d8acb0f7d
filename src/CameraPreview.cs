// PLACEHOLDER
using UnityEngine;

namespace Core
{
    public class CameraPreview : MonoBehaviour
    {
        protected WebCamTexture camTexture;
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }
}
