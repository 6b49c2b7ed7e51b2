/*
 * A named analytics event with string parameters. Record equality compares the dictionary by
 * reference.
 */
using System.Collections.Generic;

namespace TelvoLia.SDK.DTO.Analytics;

public record GA4Event(string Name, IDictionary<string, string> Params);
