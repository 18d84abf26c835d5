/*
 * Records describing registration: whether it is enabled, offered domains, and plans with
 * minor-unit amount, currency and period.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;

namespace Welvarex.Infrastructure.Fmpx;

public sealed record FmpxRegisterPlan(string Type, long AmountMinor, string Currency, string Period);

public sealed record FmpxRegisterInfo(bool Enabled, IReadOnlyList<string> Domains, IReadOnlyList<FmpxRegisterPlan> Plans);
