/*
 * Splits a request URI into its route and a dictionary of decoded query parameters, then serves
 * typed lookups that fall back to a default the caller supplies. Instances come only from Parse.
 * Each GetParam overload looks up the key and converts the string with that type's own Parse. It
 * returns the default when the key is absent or parsing throws. Dispose empties the dictionary and
 * the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Helpers;

namespace Plugin.EvbeNor.App.WebServer.Base;

public class RequestParams : IDisposable
{
	public string Route { get; set; }
	private bool _disposedValue;

	private Dictionary<string, string> _paramDict { get; set; } = new();

	private RequestParams(string uri)
	{
		// Everything before the first '?' is the route, so "/orders?id=5" gives "/orders". A URI
		// without '?' returns here with an empty dictionary.
		Route = uri.Split('?')[0];

		if (uri.Split('?').Length <= 1)
		{
			return;
		}

		_paramDict = new();

		// Pairs without '=' are dropped. The split limit keeps later '=' in the value, so "k=a=b"
		// gives "a=b". '+' is escaped first so UrlDecode keeps it as a plus instead of a space. A
		// repeated key keeps its last value.
		uri.Split('?')[1]
			.Split('&')
			.Select(i => i.Split(new[] { '=' }, 2))
			.Where(i => i.Length > 1)
			.Select(i => new
			{
				key = i[0],
				value = HttpUtility.UrlDecode(i[1].Replace("+", "%2B")),
			})
			.ToList()
			.ForEach(i =>
			{
				_paramDict[i.key] = i.value;
			});
	}

	/// <summary>
	/// Dictionary keys are unique, so Single throws only when the key is missing. Both that case
	/// and a parse failure return defaultValue.
	/// </summary>
	public int GetParam(string key, int defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return int.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public double GetParam(string key, double defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return double.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public string GetParam(string key, string defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return result.Value;
		}
		catch
		{
			return defaultValue;
		}
	}

	public bool GetParam(string key, bool defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return bool.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public DateTime GetParam(string key, DateTime defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return DateTime.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public DateTimeOffset GetParam(string key, DateTimeOffset defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return DateTimeOffset.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public TimeSpan GetParam(string key, TimeSpan defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return TimeSpan.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public Guid GetParam(string key, Guid defaultValue)
	{
		try
		{
			var result = _paramDict.Single(i => i.Key == key);
			return Guid.Parse(result.Value);
		}
		catch
		{
			return defaultValue;
		}
	}

	public static RequestParams Parse(string uri)
	{
		return new(uri);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (!_disposedValue)
		{
			_paramDict.Clear();
			_paramDict = null!;
			Route = null!;
			_disposedValue = true;
		}
	}

	~RequestParams()
	{
		Dispose(disposing: false);
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
