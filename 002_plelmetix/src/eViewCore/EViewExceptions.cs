using System;
using System.Net;

namespace pl.elmetix.eViewCore
{
    /// <summary>A refused or failed API call, with the HTTP status it maps to.</summary>
    public class EViewException : Exception
    {
        public EViewException(HttpStatusCode status, string message, Exception inner = null) : base(message, inner)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }

    /// <summary>409 SessionConflict, 423 MachineBusy, 406 UnsupportedClient, or a local failure.</summary>
    public class EViewRuntimeException : EViewException
    {
        public EViewRuntimeException(HttpStatusCode status, string message, Exception inner = null) : base(status, message, inner) { }
    }

    /// <summary>Any other failing status; the message is the raw body.</summary>
    public class EViewServiceException : EViewException
    {
        public EViewServiceException(HttpStatusCode status, string raw) : base(status, raw) { }
    }

    /// <summary>401: missing, wrong or expired session.</summary>
    public class EViewAuthenticationException : EViewException
    {
        public EViewAuthenticationException(string message, int status) : base((HttpStatusCode)status, message) { }
    }

    /// <summary>403: signed in, but not allowed.</summary>
    public class EViewAccessForbiddenException : EViewException
    {
        public EViewAccessForbiddenException(string message, int status) : base((HttpStatusCode)status, message) { }
    }

    /// <summary>Statuses for the ways an APK download fails.</summary>
    public static class ApiUpdateDownloadFailure
    {
        /// <summary>A cancelled or timed-out transfer is 408; a broken connection is 503.</summary>
        public static HttpStatusCode DownloadIoMap(Exception ex) =>
            ex is TaskCanceledException ? HttpStatusCode.RequestTimeout : HttpStatusCode.ServiceUnavailable;

        public static HttpStatusCode FileUnavailable() => HttpStatusCode.NotFound;

        public static HttpStatusCode FileIncompleteSize() => HttpStatusCode.UnprocessableEntity;
    }

    /// <summary>What was served instead of a package.</summary>
    public enum ApkInvalidContentKind
    {
        Empty,
        Html,
        Json,
        Text,
        Unreadable
    }

    public sealed class ApkContentException : Exception
    {
        public ApkContentException(ApkInvalidContentKind kind) : base("Not an APK: " + kind)
        {
            Kind = kind;
        }

        public ApkInvalidContentKind Kind { get; }
    }
}
