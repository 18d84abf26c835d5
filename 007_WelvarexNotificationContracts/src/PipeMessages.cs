using System.Text.Json.Serialization;

namespace Welvarex.Notifications.Contracts;

/// <summary>One message on the host pipe, one JSON object per line with a "type" discriminator.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(HelloMessage), "hello")]
[JsonDerivedType(typeof(ConfigureMessage), "configure")]
[JsonDerivedType(typeof(NotifyMessage), "notify")]
[JsonDerivedType(typeof(DismissMessage), "dismiss")]
[JsonDerivedType(typeof(TestSoundMessage), "testSound")]
[JsonDerivedType(typeof(ShutdownMessage), "shutdown")]
[JsonDerivedType(typeof(ActionMessage), "action")]
public abstract record PipeMessage;

/// <summary>application → host, always first: who connected and how the host can start the application itself.</summary>
public sealed record HelloMessage(int ProcessId, string? MainExePath) : PipeMessage;

/// <summary>application → host</summary>
public sealed record ConfigureMessage(NotificationConfig Config) : PipeMessage;

/// <summary>application → host</summary>
public sealed record NotifyMessage(ToastNotification Toast) : PipeMessage;

/// <summary>application → host: removes a shown or queued toast.</summary>
public sealed record DismissMessage(string Id) : PipeMessage;

/// <summary>application → host: a null path plays the built-in sound.</summary>
public sealed record TestSoundMessage(string? Path, int Volume) : PipeMessage;

/// <summary>application → host: the host closes every toast and exits with code 0.</summary>
public sealed record ShutdownMessage : PipeMessage;

/// <summary>host → application: the user acted on a toast.</summary>
public sealed record ActionMessage(string NotificationId, NotificationActionKind Action, string? MessageId, string? AccountId)
    : PipeMessage;
