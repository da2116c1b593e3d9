/*
 * Declares immutable records shaped like JSON payloads for login, account details, a node list and
 * client update info. Lowercase parameter names match JSON keys as written, while JsonPropertyName
 * maps snake_case keys onto the PascalCase members.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelreRex;

internal sealed record Auth(string token,int expires_in,bool remembered,string subscription_url);
internal sealed record AccountInfo(string email,string plan_name,[property:JsonPropertyName("ends_at")]long EndsAt,bool active,[property:JsonPropertyName("speed_remaining_bytes")]long SpeedRemainingBytes);
internal sealed record NodeDirectory(string source,long updated_at,List<NodeItem> nodes);
/// <summary>
/// When a caller leaves them out, available defaults to true and remaining_bytes to 0.
/// </summary>
internal sealed record NodeItem(string code,string name,string description,bool available=true,long remaining_bytes=0);
internal sealed record ClientUpdateInfo(string version,[property:JsonPropertyName("version_code")]int versionCode,string url,long size,string sha256,string notes);
