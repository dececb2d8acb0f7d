using System;

namespace Ivy
{
    /// <summary>
    /// Logs an account in (LoginMobile).
    /// </summary>
    public interface ILogin
    {
        void Login(LoginRequest loginRequest, Action<LoginResponse> onComplete);
    }
}
