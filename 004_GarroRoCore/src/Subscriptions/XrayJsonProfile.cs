using System.Text.Json.Nodes;

namespace GarroRo.Core.Subscriptions;

/// <summary>
/// One Xray-JSON profile from a <c>/json</c> subscription: a complete, self-contained Xray config.
/// </summary>
public sealed record XrayJsonProfile(string Remarks, JsonObject Config);
