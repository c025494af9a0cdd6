// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth
{
    public interface IOIDCAuthClient
    {
    }

    public class OIDCAuthCodeParameters
    {
    }

    public class UserInformation
    {
    }

    public class TokenResponse
    {
    }

    public enum SFEnvironmentType
    {
    }

    public class AuthenticationResponse
    {
    }

    public class AuthParameters
    {
    }
}
