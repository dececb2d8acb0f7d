using System;
using UnityEngine;

namespace Ivy
{
    /// <summary>
    /// Creates an account via Cloud and turns transport or response results into a CloudResponse.
    /// </summary>
    [Singleton]
    public class SignUp : MonoBehaviour
    {
        public void Send(SignUpRequest request, Action<CloudResponse> onComplete)
        {
            Cloud.Request(request, (bool success, string result) =>
            {
                if (onComplete == null)
                {
                    return;
                }

                CloudResponse response = null;
                if (success)
                {
                    response = JsonUtility.FromJson<CloudResponse>(result);
                }
                if (response == null)
                {
                    // A transport failure is reported with the error text as msg.
                    response = new CloudResponse
                    {
                        success = false,
                        msg = success ? "Cannot connect to server!" : result
                    };
                }
                onComplete(response);
            });
        }
    }
}
