/*
 * Wraps a login ID token, rejecting null with ArgumentNullException and empty or whitespace text
 * with ArgumentException.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using static elmetix.elog;

namespace elmetix;

public sealed class GoogleLoginToken
{
    private readonly string _idToken;

    public GoogleLoginToken(string idToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idToken);
        _idToken = idToken;
    }

    public string IdToken => _idToken;
}
