using Welvarex.Core.Enums;

namespace Welvarex.Core.DTOs;

/// <summary>One server an account connects to: host, port and connection security.</summary>
public sealed record ServerEndpoint(string Host, int Port, ConnectionSecurity Security);
