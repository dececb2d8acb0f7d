// PLACEHOLDER
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Ivy
{
    [Singleton]
    public class SignUp : MonoBehaviour
    {
        public void Send(SignUpRequest request, Action<CloudResponse> callback) { }
    }
}
