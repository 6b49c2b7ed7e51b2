/*
 * Checks the common event bus, task filters, stored filter sets and HTTP timeout handling, with
 * each test building its own objects and sharing no state. The event bus tests publish with
 * PublishAndWait, so subscriber counters are final before they are asserted. Filter tests go
 * through Keeps, which wraps a raw value as an Option before calling Apply. The serialization test
 * writes a filter set with type names and reads it back through FilterSetSerializationBinder. The
 * timeout test drives a client from HttpClientFactory with a handler that never answers.
 */
using TelvoLia.Common;
using TelvoLia.Common.EventBus;
using TelvoLia.Common.Extensions;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using Xunit;

namespace TelvoLia.Tests;

public class CommonTests
{
    /// <summary>
    /// Empty event type; only its type routes it to subscribers.
    /// </summary>
    private sealed class Ping;

    /// <summary>
    /// Empty lifetime scope; only its identity ties scoped subscriptions to it.
    /// </summary>
    private sealed class Scope : ILifetimeScope;

    [Fact]
    public async Task EventReachesPermanentSubscriberEachTimeAndOneTimeSubscriberOnce()
    {
        IEventBus bus = new SimpleEventBus();
        int permanent = 0, oneTime = 0;
        // Kept in a variable so that Unsubscribe later gets the very delegate that was subscribed.
        Action<Ping> onPing = _ => permanent++;
        // Subscribe returns the bus, so the one-time subscription chains onto the permanent one.
        bus.Subscribe(onPing).Subscribe<Ping>(_ => oneTime++, SubscriptionLifetime.OneTime);

        await bus.PublishAndWait(new Ping());
        await bus.PublishAndWait(new Ping());
        bus.Unsubscribe(onPing);
        // Two publishes reached both handlers, the second only once. After unsubscribing, this
        // third publish reaches neither, so the counts stay 2 and 1.
        await bus.PublishAndWait(new Ping());

        Assert.Equal(2, permanent);
        Assert.Equal(1, oneTime);
    }

    [Fact]
    public async Task ScopedSubscriberNoLongerReachedOnceItsScopeHasEnded()
    {
        IEventBus bus = new SimpleEventBus();
        var scope = new Scope();
        var received = 0;
        // The scope is begun before a subscription is tied to it.
        bus.BeginLifetimeScope(scope);
        bus.Subscribe<Ping>(_ => received++, SubscriptionLifetime.Scoped, scope);

        await bus.PublishAndWait(new Ping());
        // EndLifetimeScope reports true for a scope that was begun, and the publish after it no
        // longer reaches the scoped handler.
        Assert.True(bus.EndLifetimeScope(scope));
        await bus.PublishAndWait(new Ping());

        Assert.Equal(1, received);
        // A Scoped lifetime without a scope argument is rejected with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => bus.Subscribe<Ping>(_ => { }, SubscriptionLifetime.Scoped));
    }

    /// <summary>
    /// Optional turns null into None and any other value into Some, so passing null exercises the
    /// empty-value case.
    /// </summary>
    private static bool Keeps(IAbstractTaskFilter filter, object value) => filter.Apply(Optional(value));

    [Fact]
    public void GeneralFilterKeepsSelectedValuesAndEmptyOnesOnlyWhenIncluded()
    {
        // Only "Open" is selected. "Done" is listed but unselected, so it is filtered out.
        var filter = new GeneralTaskFilter<string>("Status")
        {
            Values = [new() { DisplayValue = "Open", IsSelected = true }, new() { DisplayValue = "Done" }]
        };

        Assert.True(Keeps(filter, "Open"));
        Assert.False(Keeps(filter, "Done"));
        Assert.False(Keeps(filter, null));
        // Until this flag is set, None is rejected.
        filter.IsIncludeEmptyValue = true;
        Assert.True(Keeps(filter, null));
    }

    [Fact]
    public void DateFilterKeepsDatesOfItsKindAndNoDateKeepsOnlyUndatedTasks()
    {
        var range = new DateTaskFilter("Due")
        {
            DateFilterKind = DateFilterType.Range, From = new DateTime(2024, 1, 1), To = new DateTime(2024, 1, 31)
        };
        // Dates are passed as ticks. A mid-range day is kept, the day after To is dropped, and 0
        // ticks is dropped like any out-of-range date.
        Assert.True(Keeps(range, new DateTime(2024, 1, 15).Ticks));
        Assert.False(Keeps(range, new DateTime(2024, 2, 1).Ticks));
        Assert.False(Keeps(range, 0L));

        var today = new DateTaskFilter("Due") { DateFilterKind = DateFilterType.Today };
        // Today keeps a time later on the current day and drops yesterday.
        Assert.True(Keeps(today, DateTime.Today.AddHours(10).Ticks));
        Assert.False(Keeps(today, DateTime.Today.AddDays(-1).Ticks));

        // NoDate with IsIncludeEmptyValue keeps only None and drops any real date.
        var noDate = new DateTaskFilter("Due") { PropertyName = "DueDate", DateFilterKind = DateFilterType.NoDate, IsIncludeEmptyValue = true };
        Assert.True(Keeps(noDate, null));
        Assert.False(Keeps(noDate, DateTime.Today.Ticks));

        // A saved "no date" filter merged into the current set must still keep undated tasks.
        var current = new DateTaskFilter("Due") { PropertyName = "DueDate" };
        // Merges the saved NoDate filter's values into a current filter that has the same
        // PropertyName. Afterwards the current filter must keep None.
        noDate.MergeFilterValuesTo([current]);
        Assert.True(Keeps(current, null));
    }

    [Fact]
    public void NumericFilterKeepsValuesInRangeAndEmptyOnesOnlyWhenIncluded()
    {
        var from = new NumericTaskFilter("Amount") { From = 5d };
        // With only From = 5, 7 is kept and 3 is dropped. None is dropped because empty values are
        // not included.
        Assert.True(Keeps(from, 7d));
        Assert.False(Keeps(from, 3d));
        Assert.False(Keeps(from, null));

        var to = new NumericTaskFilter("Amount") { To = 10d };
        // The To bound is inclusive: 10 is kept and 12 is dropped.
        Assert.True(Keeps(to, 10d));
        Assert.False(Keeps(to, 12d));
        Assert.False(Keeps(to, null));

        // No bounds plus IsIncludeEmptyValue keeps None and drops every number.
        var emptyOnly = new NumericTaskFilter("Amount") { IsIncludeEmptyValue = true };
        Assert.True(Keeps(emptyOnly, null));
        Assert.False(Keeps(emptyOnly, 1d));
    }

    [Fact]
    public void FilterSetRequestsOnlyTheSelectedTaskDefinitionsAndCountsItsFilters()
    {
        // Only task definition 2 is selected.
        var tdFilter = new GeneralTaskFilter<TaskDefinitionDTO>("Type")
        {
            Values = [new() { TaskId = 1 }, new() { TaskId = 2, IsSelected = true }]
        };
        var set = new FilterSet { Open = true, Filters = [tdFilter, new NumericTaskFilter("Amount")] };
        long[] all = [1, 2, 3];

        // With filtering on, only the selected id 2 is requested. With filtering off, all three
        // are requested. When Some(3) is given, 3 alone is requested whatever is selected.
        Assert.Equal([2L], Option<long>.None.GetTdIdsToRequest(all, set, tdFilteringEnabled: true));
        Assert.Equal(all, Option<long>.None.GetTdIdsToRequest(all, set, tdFilteringEnabled: false));
        Assert.Equal([3L], Some(3L).GetTdIdsToRequest(all, set, tdFilteringEnabled: true));
        // The set's two filters count as 2.
        Assert.Equal(2, set.GetAppliedFiltersCount());

        // Clearing the only selection makes filtering request every id again.
        tdFilter.Values[1].IsSelected = false;
        Assert.Equal(all, Option<long>.None.GetTdIdsToRequest(all, set, tdFilteringEnabled: true));
    }

    [Fact]
    public void StoredFilterSetReadsBackWithItsOwnTypesAndRefusesAnyOther()
    {
        // TypeNameHandling.Objects writes a $type entry for each object, which reading needs in
        // order to recreate the concrete filter and value types.
        var settings = new Newtonsoft.Json.JsonSerializerSettings { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Objects };
        var status = new GeneralTaskFilter<TaskStatusDTO>("Status") { Values = [new() { Value = new TaskStatusDTO(3, "Done", null, true, false), IsSelected = true }] };
        var stored = Newtonsoft.Json.JsonConvert.SerializeObject(new FilterSet { Filters = [status, new NumericTaskFilter("Amount") { To = 10d }] }, settings);
        // The binder is attached only after writing, so it takes part in reading alone.
        settings.SerializationBinder = new FilterSetSerializationBinder();

        var read = Newtonsoft.Json.JsonConvert.DeserializeObject<FilterSet>(stored, settings)!;
        // Assert.IsType both checks and casts, so the concrete filter type and the nested status
        // title are verified together.
        Assert.Equal("Done", Assert.IsType<GeneralTaskFilter<TaskStatusDTO>>(read.Filters[0]).Values.Single().Value.Title);
        Assert.Equal(Some(10d), Assert.IsType<NumericTaskFilter>(read.Filters[1]).To);

        // A value of a type that is not the application's own is not created.
        var foreign = new GeneralTaskFilter<object>("Other") { Values = [new() { Value = new System.Net.Cookie("name", "value") }] };
        // Written with fresh settings that have no binder, so the JSON names the Cookie type.
        // Reading it with the binder must throw JsonSerializationException instead of creating the
        // object.
        var other = Newtonsoft.Json.JsonConvert.SerializeObject(new FilterSet { Filters = [foreign] }, new Newtonsoft.Json.JsonSerializerSettings { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Objects });
        Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => Newtonsoft.Json.JsonConvert.DeserializeObject<FilterSet>(other, settings));
    }

    /// <summary>
    /// Never produces a response. Task.Delay with Timeout.Infinite ends only by throwing when the
    /// token given to SendAsync is cancelled.
    /// </summary>
    private sealed class StallingHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return new HttpResponseMessage();
        }
    }

    [Fact]
    public async Task RequestWhoseTimeoutPassesEndsInTimeoutException()
    {
        var factory = new HttpClientFactory(() => "device", () => 10_000);
        var client = factory.CreateHttpClient(new StallingHandler(), "token", 10_000);
        HttpRequestMessage Request() =>
            factory.AddHeadersAndTimeoutToRequest(new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/x"), 50, "token");

        // The stalled request must end in TimeoutException rather than in a cancellation
        // exception.
        await Assert.ThrowsAsync<TimeoutException>(() => client.SendAsync(Request(), CancellationToken.None));

        // The caller's own cancellation stays a cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendAsync(Request(), new CancellationToken(true)));
    }
}
