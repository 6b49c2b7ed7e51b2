/*
 * Stores a timeout on a request under a fixed property key, overwriting any earlier value; null is
 * stored as well.
 */
using System;
using System.Net.Http;

namespace TelvoLia.Common.Extensions;

public static class HttpRequestExtensions
{
	private const string TimeoutPropertyKey = "RequestTimeout";

	public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
	{
		if (request == null)
		{
			throw new ArgumentNullException(nameof(request));
		}

		request.Properties[TimeoutPropertyKey] = timeout;
	}
}
