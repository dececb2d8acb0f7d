/*
 * Lets a user take a still frame from the camera preview and pass it to a caller: Capture stores a
 * callback and shows the object, shooting pauses the base class's camTexture and shows confirm
 * buttons, cancel resumes it, and confirm copies the paused frame into a new texture for the
 * callback.
 */
namespace Ivy
{
    using Core;
    using System;
    using UnityEngine;
    [Singleton]
    public class ImageReader : CameraPreview
    {
        protected WebCamTexture webCamTexture;
        public GameObject shootButton;
        public GameObject confirmbuttonsPanel;
        protected Action<Texture2D> onImageCaptured;
        protected override void OnEnable()
        {
            // Each activation starts in shoot mode with the confirm panel hidden.
            this.shootButton.SetActive(true);
            this.confirmbuttonsPanel.SetActive(false);
            base.OnEnable();
        }
        public void Capture(Action<Texture2D> onImageCaptured)
        {
            this.onImageCaptured = onImageCaptured;
            // Activating the object runs OnEnable, which resets the buttons.
            this.gameObject.SetActive(true);
        }
        public void OnShootButtonClick()
        {
            this.camTexture.Pause();
            this.confirmbuttonsPanel.SetActive(true);
        }
        public void OnCloseButtonClick()
        {
            this.gameObject.SetActive(false);
        }
        public void OnConfirmButtonClick()
        {
            // RGB24 drops alpha, and the size follows the camera frame.
            Texture2D texture2D = new Texture2D(this.camTexture.width, this.camTexture.height, TextureFormat.RGB24, false);
            texture2D.SetPixels(this.camTexture.GetPixels());
            // Apply uploads the copied pixels so the texture can be drawn.
            texture2D.Apply();
            if (this.onImageCaptured != null)
            {
                // Nothing here hides the reader, so it stays open after confirming.
                this.onImageCaptured(texture2D);
            }
        }
        public void OnCancelButtonClick()
        {
            this.confirmbuttonsPanel.SetActive(false);
            this.camTexture.Play();
        }
        protected override void OnDisable()
        {
            base.OnDisable();
            this.confirmbuttonsPanel.SetActive(false);
        }
    }
}
