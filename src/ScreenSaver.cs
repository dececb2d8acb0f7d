/*
 * Shows a screen saver after a set idle time and hides it on any touch or left mouse press. Update
 * checks input every frame: input hides the saver and records the time, and once the enabled saver
 * has seen no input for longer than the set seconds it shows the screen and drops the frame rate
 * to 1. Init reloads the enable flag and timeout from settings.
 */
using UnityEngine;

namespace Ivy
{
    [Singleton]
    public class ScreenSaver : MonoBehaviour
    {
        private float lastTouch;
        private bool screensaverEnabled;
        private int seconds = 20;
        [Singleton] public Settings settings;
        public GameObject screen;

        private void Start()
        {
            Init();
        }

        public void Init()
        {
            screensaverEnabled = settings.GetBool("screensaverEnabled", false);
            seconds = settings.GetInt("screensaverTime", 0);
            // Stored values of 20 or below, including the default of 0, become 20 and are saved
            // back.
            if (seconds <= 20) { seconds = 20; settings.Set("screensaverTime", seconds); }
        }

        private void Update()
        {
            if (Input.touchCount > 0 || Input.GetMouseButton(0))
            {
                DisableScreenSaver();
            }
            else
            {
                if (screensaverEnabled && (Time.time - lastTouch) > seconds)
                {
                    EnableScreenSaver();
                }
            }
        }

        void EnableScreenSaver()
        {
            Application.targetFrameRate = 1;
            screen.gameObject.SetActive(true);
        }

        void DisableScreenSaver()
        {
            screen.gameObject.SetActive(false);
            // The frame rate is set back up on every frame that has input, not only when the saver
            // was showing.
            Application.targetFrameRate = 3000;
            lastTouch = Time.time;
        }
    }
}
