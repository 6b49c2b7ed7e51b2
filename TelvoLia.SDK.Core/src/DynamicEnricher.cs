/*
 * Serilog enricher that calls the supplied function for every event and adds or replaces the named
 * property with its result, so the value is read when the event is logged, not when the logger is
 * built.
 */
using Serilog.Core;
using Serilog.Events;

namespace TelvoLia.SDK.Core;

internal class DynamicEnricher : ILogEventEnricher
{
    private readonly Func<object> _valueGetter;
    private readonly string _propertyName;

    public DynamicEnricher(string propertyName, Func<object> valueGetter)
    {
        _valueGetter = valueGetter;
        _propertyName = propertyName;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var value = _valueGetter();
        logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(_propertyName, value));
    }
}
