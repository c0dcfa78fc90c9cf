/*
 * Named analytics event with a key-value parameter map, built fluently. The self-referencing type
 * parameter lets AddParam return the concrete subclass, and the non-generic AddanalyticsData
 * closes it for plain use.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Client.Analytics
{
	public class AnalyticsData<T> where T : AnalyticsData<T>
	{
		[NotNull]
		public string Name { get; set; }
		
		[NotNull]
		public Dictionary<string, object> Params { get; private set; }
		
		public AnalyticsData([NotNull] string name)
		{
			Name = name;
			Params = new Dictionary<string, object>();
		}
		
		public T AddParam([NotNull] string key, [NotNull] object value)
		{
			Params[key] = value;
			return (T)this;
		}
	}

	public class AnalyticsData : AnalyticsData<AnalyticsData>
	{
		public AnalyticsData(string name) : base(name)
		{
		}
	}
}
