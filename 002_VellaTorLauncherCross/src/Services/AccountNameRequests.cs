namespace VellaTor.Launcher.Cross.Services;

// JSON bodies of the account-name and contact-settings calls (camelCase on the wire).
internal sealed record SetDisplayNameRequest(string Name);

internal sealed record SetPresenceVisibilityRequest(bool SharePresence);

internal sealed record SetContactNicknameRequest(string Nickname);

internal sealed record EmptyRequest;
