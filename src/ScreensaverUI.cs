/*
 * Every refreshRate seconds sets the clock text to the current hours and minutes and moves it to a
 * random spot, as a screen saver display.
 */
using System;
using UnityEngine;
using TMPro;

namespace Ivy
{
    public class ScreensaverUI : MonoBehaviour
    {
        public TextMeshProUGUI clock;
        private float lastRefresh;
        public float refreshRate;

        private void Update()
        {
            if (Time.time - lastRefresh > refreshRate)
            {
                lastRefresh = Time.time;
                clock.text = DateTime.Now.ToString("HH:mm");
                Move();
            }
        }

        void Move()
        {
            // Offsets stay within 60% of half the screen size, e.g. on a 1920-wide screen x falls
            // between -576 and 576 from the parent's centre.
            var randomX = UnityEngine.Random.Range(-UnityEngine.Screen.width / 2 * .6f, UnityEngine.Screen.width / 2 * .6f);
            var randomY = UnityEngine.Random.Range(-UnityEngine.Screen.height / 2 * .6f, UnityEngine.Screen.height / 2 * .6f);
            clock.gameObject.transform.localPosition = new Vector2(randomX, randomY);
        }
    }
}
