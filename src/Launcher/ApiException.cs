namespace Launcher;

/// <summary>An error the page shows: the message, the HTTP status (0 for local checks) and the server's code.</summary>
internal sealed class ApiException : Exception
{
    public ApiException(string message, int status, int code) : base(message)
    {
        Status = status;
        HResult = code;
    }

    public int Status { get; }

    /// <summary>Sent to the page as tipoErro.</summary>
    public string? Tipo { get; set; }

    /// <summary>The server refused the sign-in token (expired or unknown).</summary>
    public bool SessaoVencida => Status == 401;
}

/// <summary>A failure whose message the splash shows as its retry question.</summary>
internal sealed class SessionException(string message) : Exception(message);
