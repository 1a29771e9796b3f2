using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Threading;

namespace BelbeNo
{
	/// <summary>
	/// Class for reading data from, and writing data to, a Sytezo server.
	/// </summary>
	public class Sytezo : IDisposable
	{
		/// <summary>
		/// Holds the last id selection. Select(string) clears it and Select(uint) clears
		/// currentFilter, and GetDataValuesTag prefers the filter.
		/// </summary>
		private uint[] currentDataPointIds = new uint[0];
		private string currentFilter;
		/// <summary>
		/// Values queued per target key until CommitValues. The keys come from GetDataValuesTag.
		/// </summary>
		private Dictionary<string, List<SytezoDataValue>> dataValuesToWrite = new Dictionary<string, List<SytezoDataValue>>();
		/// <summary>
		/// This setting is used when retrieving values. Determines if missing values are not retrieved.
		/// </summary>
		public MissingValueHandling MissingValueHandling;
		/// <summary>
		/// UTC epoch used for all second counts sent to and read from the server.
		/// </summary>
		internal static DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// 0 means the server buffer size has not been fetched yet.
		/// </summary>
		private long BufferSizeServer = 0;
		/// <summary>
		/// Disables or enables the retrieval of processing count statistics.
		/// </summary>
		public bool EnableLastAffectedValuesCount = true;
		/// <summary>
		/// Every method sends and then reads replies on this one connection, so calls from several
		/// threads would interleave packets.
		/// </summary>
		private SytezoCommunication Communication;
		/// <summary>
		/// If the <see cref="EnableLastAffectedValuesCount"/> field is enabled, processing statistics will
		/// be set in this field after a CommitValues() command.
		/// </summary>
		public long LastAffectedValuesCount = 0;
		/// <summary>
		/// If the <see cref="EnableLastAffectedValuesCount"/> field is enabled, processing statistics will
		/// be set in this field after a CommitValues() command.
		/// </summary>
		public long LastAffectedDataPointCount = 0;
		/// <summary>
		/// Tags that are written in different case are handled as a different tag (default behavior).
		/// If this parameter is set to true, tag case written does not matter. In this case tags are handled as equals even
		/// if written in different case.
		/// </summary>
		public bool EnableCaseInsensitiveTagCaseCompare;

		/// <summary>
		/// Create a new Belbeno instance. Should be disposed after use to avoid too many open connections to the server.
		/// </summary>
		/// <param name="authKey">Authentication key for the server (if enabled)</param>
		/// <param name="server">Server hostname</param>
		/// <param name="port">Data server port (defaults to 1244)</param>
		public Sytezo(string authKey = "", string server = "localhost", int port = 1244)
		{
			Communication = new SytezoCommunication(authKey, server, port);
		}

		/// <summary>
		/// Create, or update a data point on the server. If no data point Id is specified in the config, version 4.4+ is required for this function.
		/// </summary>
		/// <param name="dataPointConfig">Datapoint configuration</param>
		/// <param name="retrieveIdField">Get the configured datapoint, and set the id on the given parameter. Only setting it for the filtered data.</param>
		public Sytezo CreateOrUpdate(SytezoDataPoint dataPointConfig, bool retrieveIdField = false)
		{
			Communication.SendCommand(10, dataPointConfig.GetBytes());
			// The Id is looked up through the current selection. First throws
			// InvalidOperationException when nothing is returned.
			if (retrieveIdField && dataPointConfig.Id == 0)
			{
				dataPointConfig.Id = Retrieve().First().Id;
			}
			return this;
		}

		/// <summary>
		/// Create or update datapoint with specified tag. If you use this function in a loop, make sure to use the updateChanges
		/// parameter (=true). Otherwise performance will slow down tremendously.
		/// </summary>
		/// <param name="dataPointConfig">Datapoint configuration</param>
		/// <param name="tag">Tag</param>
		/// <param name="updateChanges">If required, updates the existing datapoint. If no changes are needed, skips adding datapoint.
		/// Only use this if you use this function in a loop for checking changes, saves a lot of time.</param>
		public Sytezo CreateOrSelectExisting(SytezoDataPoint dataPointConfig, string tag, bool updateChanges = false)
		{
			if (updateChanges && dataPointConfig != null)
			{
				if (dataPointConfig.Tags == null)
				{
					dataPointConfig.Tags = new List<string>();
				}
				if (!dataPointConfig.Tags.Contains(tag))
				{
					dataPointConfig.Tags.Add(tag);
				}
				bool createOrUpdate = true;
				// Selecting the tag here also makes CreateOrUpdate's Id lookup below return this
				// data point when none exists yet.
				var existing = Select(tag).Retrieve().FirstOrDefault();
				if (existing != null)
				{
					// Both tag lists are sorted and the Id is copied so that neither tag order nor
					// Id makes the byte comparison below differ. The caller's list stays sorted
					// afterwards.
					dataPointConfig.Tags = dataPointConfig.Tags.OrderBy(a => a).ToList();
					dataPointConfig.Id = existing.Id;

					existing.Tags = existing.Tags.OrderBy(a => a).ToList();

					List<string> dataPointConfigTags = null;
					// Tags are lowercased only for the comparison. The caller's sorted list is
					// restored after the bytes are compared.
					if (EnableCaseInsensitiveTagCaseCompare)
					{
						dataPointConfigTags = dataPointConfig.Tags;
						dataPointConfig.Tags = dataPointConfig.Tags.Select(a => a.ToLower()).ToList();
						existing.Tags = existing.Tags.Select(a => a.ToLower()).ToList();
					}

					byte[] dataPointBytes = dataPointConfig.GetBytes();
					// The server is written to only when the serialized config differs from the
					// stored one.
					if (existing.GetBytes().SequenceEqual(dataPointBytes))
					{
						createOrUpdate = false;
					}

					if (EnableCaseInsensitiveTagCaseCompare)
					{
						dataPointConfig.Tags = dataPointConfigTags;
					}
				}
				if (createOrUpdate)
				{
					CreateOrUpdate(dataPointConfig, true);
				}
				return this;
			}
			else
			{
				if (dataPointConfig == null)
				{
					dataPointConfig = new SytezoDataPoint()
					{
						StreamingAggregationType = AggregationType.Avg,
						DataType = DataType.Status,
						Links = new List<SytezoLink>(),
						Tags = new List<string>(),
						ValuesPeriod = 0,
						AggregationOperationType = OperationType.None
					};
				}
				byte[] dpBytes = dataPointConfig.GetBytes();
				// Payload: config bytes, then the tag in ASCII with a NUL terminator. ASCII
				// encoding gives one byte per character, so tag.Length matches the encoded length.
				byte[] combined = new byte[dpBytes.Length + tag.Length + 1];
				Buffer.BlockCopy(dpBytes, 0, combined, 0, dpBytes.Length);
				Buffer.BlockCopy(Encoding.ASCII.GetBytes(tag), 0, combined, dpBytes.Length, tag.Length);
				combined[dpBytes.Length + tag.Length] = 0;

				Communication.SendCommand(10, combined);
				// Later AddValue calls without a tag target this tag. The filter takes precedence
				// over any earlier id selection.
				currentFilter = tag;
				return this;
			}
		}

		/// <param name="force">Deletes the currently selected datapoints even if not empty</param>
		/// <summary>
		/// Deletes a datapoint from the server, using the current data filter
		/// </summary>
		public Sytezo Delete(bool force = false)
		{
			Communication.SendCommand(17, new byte[] { force ? (byte)1 : (byte)0 });
			return this;
		}

		/// <summary>
		/// Retrieve a datapoint list from the server
		/// </summary>
		/// <param name="limit">Limit result count</param>
		/// <param name="skip">Skip rows</param>
		public List<SytezoDataPoint> Retrieve(uint limit = 0, uint skip = 0)
		{
			List<SytezoDataPoint> records = new List<SytezoDataPoint>();
			List<byte> OpCodes = new List<byte>();
			OpCodes.AddRange(BitConverter.GetBytes(limit));
			OpCodes.AddRange(BitConverter.GetBytes(skip));
			Communication.SendCommand(18, OpCodes.ToArray());
			var result = Communication.RetrieveNextCommand();
			// The first packet of another type ends the list and is discarded.
			while (result.Command == SytezoCommunication.PacketIds.DataPointInfo)
			{
				records.Add(SytezoDataPoint.FromBytes(result.Data));
				result = Communication.RetrieveNextCommand();
			}
			return records;
		}

		/// <summary>
		/// Select records with parent/child relation. Prepare filter before calling this, want to find the parent or children
		/// of the record corresponding to selected filter.
		/// </summary>
		/// <returns></returns>
		public List<SytezoDataPoint> RetrieveRelated()
		{
			List<SytezoDataPoint> records = new List<SytezoDataPoint>();
			// A 1-byte payload, unlike the 8-byte limit/skip payload sent by Retrieve.
			Communication.SendCommand(18, new byte[] { 1 });
			var result = Communication.RetrieveNextCommand();
			while (result.Command == SytezoCommunication.PacketIds.DataPointInfo)
			{
				records.Add(SytezoDataPoint.FromBytes(result.Data));
				result = Communication.RetrieveNextCommand();
			}
			return records;
		}

		/// <summary>
		/// Select data point(s) with the filter.
		/// This function actually executes the search query on the server
		/// $author=myuser $sort=name*a $regionid=23
		/// </summary>
		/// <param name="filter"></param>
		public Sytezo Select(string filter)
		{
			// The filter is sent as NUL-terminated ASCII. The id selection is cleared so queued
			// values are keyed by the filter.
			currentFilter = filter;
			currentDataPointIds = new uint[0];
			List<byte> OpCodes = new List<byte>();
			OpCodes.AddRange(Encoding.ASCII.GetBytes(filter));
			OpCodes.Add(0);
			Communication.SendCommand((byte)BaseCommand.SelectFilters, OpCodes.ToArray());
			return this;
		}

		/// <summary>
		/// Query data for a specific datapoint using an id filter. 
		/// Using this function is faster than using tag filters.
		/// </summary>
		/// <param name="dataPointId"></param>
		public Sytezo Select(uint dataPointId)
		{
			currentFilter = null;
			currentDataPointIds = new uint[] { dataPointId };
			Communication.SendCommand((byte)BaseCommand.SelectDataPointIds, BitConverter.GetBytes(dataPointId));
			return this;
		}

		/// <summary>
		/// Query data for a specific datapoints using an id filter, defined in array. 
		/// Using this function is faster than using tag filters.
		/// </summary>
		/// <param name="dataPointIds"></param>
		public Sytezo Select(uint[] dataPointIds)
		{
			// Duplicates are removed before sending and before storing, so the commit key lists
			// each id once.
			dataPointIds = dataPointIds.Distinct().ToArray();
			List<byte> OpCodes = new List<byte>();
			foreach (var id in dataPointIds)
			{
				OpCodes.AddRange(BitConverter.GetBytes(id));
			}
			currentFilter = null;
			currentDataPointIds = dataPointIds;
			Communication.SendCommand((byte)BaseCommand.SelectDataPointIds, OpCodes.ToArray());
			return this;
		}

		/// <summary>
		/// Select data point(s) with the filter.
		/// This function actually executes the search query on the server
		/// This function requires minimum server version 4.1.9
		/// </summary>
		/// <param name="filters">Tag names to search with</param>
		public Sytezo Select(string[] filters)
		{
			// An empty array leaves the selection unchanged and sends nothing.
			if (filters.Length == 0)
			{
				return this;
			}
			// Only the first filter is remembered, so AddValue and CommitValues reselect just that
			// one.
			currentFilter = filters[0];
			currentDataPointIds = new uint[0];
			List<byte> OpCodes = new List<byte>();
			foreach (var tag in filters)
			{
				OpCodes.AddRange(Encoding.ASCII.GetBytes(tag));
				OpCodes.Add(0);
			}
			Communication.SendCommand((byte)BaseCommand.SelectFilters, OpCodes.ToArray());
			return this;
		}

		/// <summary>
		/// Retrieve a two level dictionary with data point id (or tag filter if used), moment, and data values
		/// </summary>
		/// <param name="from">From moment</param>
		/// <param name="till">To ending moment</param>
		/// <param name="interval">Optional interval for the data retrieved</param>
		/// <param name="aggregation">Used only when interval is set</param>
		/// <param name="combine">If interval is set, retrieved values will be combined (for example one value for entire month)</param>
		public Dictionary<uint, List<SytezoDataValue>> RetrieveValues(DateTime from, DateTime till, IntervalType interval, AggregationType aggregation, bool combine = false)
		{
			// Clamped to one second after the epoch, so the encoded start is never negative and
			// never 0.
			if (from < epoch)
			{
				from = epoch.AddSeconds(1);
			}
			// Fixed-length intervals are sent to the server as seconds: 3600, 900, 1 and 60. None
			// sends no interval, so a two-moment array is read as a range.
			if (interval == IntervalType.Hour)
			{
				return RetrieveValues(new DateTime[] { from, till }, aggregation, 3600UL);
			}
			else if (interval == IntervalType.FifteenMinutes)
			{
				return RetrieveValues(new DateTime[] { from, till }, aggregation, 900UL);
			}
			else if (interval == IntervalType.Seconds)
			{
				return RetrieveValues(new DateTime[] { from, till }, aggregation, 1UL);
			}
			else if (interval == IntervalType.Minutes)
			{
				return RetrieveValues(new DateTime[] { from, till }, aggregation, 60UL);
			}
			else if (interval == IntervalType.None)
			{
				return RetrieveValues(new DateTime[] { from, till }, aggregation);
			}
			// Calendar intervals have varying lengths, so their boundaries are built here.
			// Example: from Jan 1 till Mar 15 with Month gives Jan 1, Feb 1, Mar 1, Mar 15.
			// AddMonths clamps to the month end and later steps keep the clamped day, so Jan 31
			// gives Feb 28, then Mar 28.
			List<DateTime> Moments = new List<DateTime>() { from };
			while (from < till)
			{
				if (interval == IntervalType.Day)
				{
					from = from.AddDays(1);
				}
				else if (interval == IntervalType.Month)
				{
					from = from.AddMonths(1);
				}
				else if (interval == IntervalType.Quarter)
				{
					from = from.AddMonths(3);
				}
				else if (interval == IntervalType.Year)
				{
					from = from.AddYears(1);
				}
				else
				{
					from = from.AddDays(1);
				}
				if (from < till)
				{
					Moments.Add(from);
				}
			}
			// till is always the last moment. When only two moments result, for example from ==
			// till, the server receives a range rather than point lookups.
			Moments.Add(till);
			return RetrieveValues(Moments.ToArray(), aggregation, 0, combine);
		}

		/// <summary>
		/// Retrieves values for the selected data point(s) for all the moments specified in the array
		/// </summary>
		/// <param name="moments">Array of moments. If array length is exactly two, all values beween the moments will be retrieved.
		/// If length is higher than two, only values for the specified times will be retrieved (if available).</param>
		/// <param name="aggregation">The used aggregation method</param>
		/// <returns>A dictionary with Data point ID as key, and list of data values as value</returns>
		public Dictionary<uint, List<SytezoDataValue>> RetrieveValues(DateTime[] moments, AggregationType aggregation)
		{
			return RetrieveValues(moments, aggregation, 0);
		}

		/// <summary>
		/// Retrieve won't-calculation (special case) with the optimized aggregation. Each list item is
		/// a 'Dictionary' with 'Status value': 'Status Length'
		/// </summary>
		/// <param name="moments">Array of moments</param>
		/// <returns>A dictionary with Data point ID as key, and list of data (with key value pairs) as value</returns>
		public Dictionary<uint, List<Dictionary<double, TimeSpan>>> RetrieveStatusLength(DateTime[] moments)
		{
			// Each data point's values come in periods closed by an END_OF_PERIOD_VALUE marker.
			// Only periods closed by a marker are added to the result. Within a period, the same
			// status twice makes Dictionary.Add throw.
			Dictionary<uint, List<SytezoDataValue>> values = RetrieveValues(moments, AggregationType.StatusLength);
			Dictionary<uint, List<Dictionary<double, TimeSpan>>> retval = new Dictionary<uint, List<Dictionary<double, TimeSpan>>>();
			foreach (KeyValuePair<uint, List<SytezoDataValue>> row in values)
			{
				List<Dictionary<double, TimeSpan>> rowData = new List<Dictionary<double, TimeSpan>>();
				Dictionary<double, TimeSpan> currentData = new Dictionary<double, TimeSpan>();
				foreach (SytezoDataValue dp in row.Value)
				{
					if (dp.Value == SytezoDataValue.END_OF_PERIOD_VALUE)
					{
						rowData.Add(currentData);
						currentData = new Dictionary<double, TimeSpan>();
						continue;
					}
					// Here the Moment carries a length, not a time. Example: a Moment of
					// 1970-01-01 01:30 gives 5,400 seconds.
					UInt64 seconds = Convert.ToUInt64((dp.Moment - epoch).TotalSeconds);
					currentData.Add(dp.Value, TimeSpan.FromSeconds(seconds));
				}
				retval.Add(row.Key, rowData);
			}
			return retval;
		}

		/// <summary>
		/// Retrieve data values for selected data point(s), with specified aggregation method.
		/// </summary>
		/// <param name="moments">Array of moments. If array length is exactly two, and interval is not specified, all values beween the moments will be retrieved.
		/// If length is higher than two, only values for the specified times will be retrieved (if available).</param>
		/// <param name="aggregation">Selected aggregation method for the retrieved values</param>
		/// <param name="interval">Interval of the data</param>
		/// <param name="combine">If interval is set, retrieved values will be combined (for example one value for entire month)</param>
		/// <param name="retrieveOnlyFromCache">Retrieve answer only from cache</param>
		/// <returns>A dictionary with Data point ID as key, and list of data values as value</returns>
		public Dictionary<uint, List<SytezoDataValue>> RetrieveValues(DateTime[] moments, AggregationType aggregation, UInt64 interval, bool combine = false, bool retrieveOnlyFromCache = false)
		{
			// More than two moments means a lookup at exact times, so any interval is dropped.
			if (moments.Length > 2)
			{
				interval = 0;
			}
			List<byte> OpCodes = new List<byte>();
			OpCodes.Add((byte)aggregation);
			// Flag byte: 1 when an interval follows, plus 128 for Remove, 64 for Include, 16 for
			// RemoveMissingAndZeroes, and 32 for combine. Example: an interval with Remove and
			// combine gives 1 + 128 + 32 = 161. Any other MissingValueHandling adds nothing.
			OpCodes.Add((byte)(interval == 0 ? 0 : 1)); // Add interval type
			if (MissingValueHandling == MissingValueHandling.Remove)
			{
				OpCodes[1] += 128;
			}
			else if (MissingValueHandling == MissingValueHandling.Include)
			{
				OpCodes[1] += 64;
			}
			else if (MissingValueHandling == MissingValueHandling.RemoveMissingAndZeroes)
			{
				OpCodes[1] += 16;
			}
			if (combine)
			{
				OpCodes[1] += 32;
			}
			foreach (DateTime moment in moments)
			{
				// Seconds since the Unix epoch, as 8 bytes in machine byte order. DateTime
				// subtraction ignores Kind, so local times are encoded as if they were UTC. This
				// overload does not clamp, and Convert.ToUInt64 throws OverflowException for
				// moments before 1970. Fractional seconds are rounded.
				UInt64 Number = Convert.ToUInt64((moment - epoch).TotalSeconds);
				OpCodes.AddRange(BitConverter.GetBytes(Number));
			}
			// The interval is sent only when nonzero, after all the moments.
			if (interval > 0)
			{
				OpCodes.AddRange(BitConverter.GetBytes(interval));
			}
			Communication.SendCommand(retrieveOnlyFromCache ? SytezoCommunication.PacketIds.OnlyFromMemory :
				SytezoCommunication.PacketIds.Retrieve, OpCodes.ToArray());
			Dictionary<uint, List<SytezoDataValue>> result = new Dictionary<uint, List<SytezoDataValue>>();
			var rdata = Communication.RetrieveNextCommand();
			// Each ValueList packet starts with a 4-byte data point id, followed by 16-byte
			// values. The first packet of another type ends the list and is discarded. A repeated
			// id makes Dictionary.Add throw.
			while (rdata.Command == SytezoCommunication.PacketIds.ValueList)
			{
				uint foundDataPointId = BitConverter.ToUInt32(rdata.Data, 0);
				result.Add(foundDataPointId, DataValuesFromBytes(rdata.Data, 4));
				rdata = Communication.RetrieveNextCommand();
			}
			return result;
		}

		/// <summary>
		/// Retrieve raw data values, recorded with "Raw" streaming method. Dangerous to use with interval higher than 200 days.
		/// </summary>
		/// <param name="from">Start point</param>
		/// <param name="till">End point</param>
		/// <param name="expand">There can be a value missing from the 'from' of the date range. Try expanding the result to work around this problem.</param>
		public Dictionary<uint, List<SytezoDataValue>> RetrieveRawValues(DateTime from, DateTime till, bool expand = false)
		{
			// Payload of 17 bytes: from in seconds (8), till in seconds (8), then the expand flag.
			// Only from is clamped to the epoch.
			byte[] OpCodes = new byte[17];

			if (from < epoch)
			{
				from = epoch.AddSeconds(1);
			}

			Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64((from - epoch).TotalSeconds)), 0, OpCodes, 0, 8);
			Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64((till - epoch).TotalSeconds)), 0, OpCodes, 8, 8);
			OpCodes[16] = (byte)(expand ? 1 : 0);
			Communication.SendCommand(30, OpCodes);

			Dictionary<uint, List<SytezoDataValue>> result = new Dictionary<uint, List<SytezoDataValue>>();

			var rdata = Communication.RetrieveNextCommand();
			while (rdata.Command == SytezoCommunication.PacketIds.ValueList)
			{
				uint foundDataPointId = BitConverter.ToUInt32(rdata.Data, 0);
				result.Add(foundDataPointId, DataValuesFromBytes(rdata.Data, 4));
				rdata = Communication.RetrieveNextCommand();
			}
			return result;
		}

		/// <summary>
		/// Values are 16 bytes each after the offset. When the struct marshals to exactly 16 bytes,
		/// the whole block is copied into a pinned array in one step. Otherwise each record is
		/// parsed separately.
		/// </summary>
		private static List<SytezoDataValue> DataValuesFromBytes(byte[] bytes, int offset)
		{
			if (Marshal.SizeOf(typeof(SytezoDataValue)) == 16)
			{
				var ret = new SytezoDataValue[(bytes.Length - offset) / 16];
				GCHandle handle = GCHandle.Alloc(ret, GCHandleType.Pinned);
				IntPtr pointer = handle.AddrOfPinnedObject();
				Marshal.Copy(bytes, offset, pointer, bytes.Length - offset);
				if (handle.IsAllocated)
				{
					// Freed straight after the copy so the array is not kept pinned.
					handle.Free();
				}
				return new List<SytezoDataValue>(ret);
			}
			else
			{
				var values = new List<SytezoDataValue>((bytes.Length - offset) / 16);
				for (int i = offset; i < bytes.Length; i += 16)
				{
					values.Add(SytezoDataValue.FromBytes(bytes, i));
				}
				return values;
			}
		}

		/// <summary>
		/// Retrieve the next raw value of the given moment. Used with raw-streaming data
		/// </summary>
		/// <param name="moment">The Moment</param>
		/// <param name="before">True: retrieve value from before this moment. False: retrieve value from this moment onwards.</param>
		public Dictionary<uint, SytezoDataValue?> RetrieveNextRawValue(DateTime moment, bool before = false)
		{
			if (moment < epoch)
			{
				moment = epoch.AddSeconds(1);
			}
			byte[] OpCodes = new byte[9];
			Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64((moment - epoch).TotalSeconds)), 0, OpCodes, 0, 8);
			// 0 asks for the value before the moment and 1 for the value from the moment onwards.
			// RetrieveValuePeriod uses the same command with mode 3.
			OpCodes[8] = (byte)(before ? 0 : 1);
			Communication.SendCommand(34, OpCodes);
			Dictionary<uint, SytezoDataValue?> result = new Dictionary<uint, SytezoDataValue?>();

			var rdata = Communication.RetrieveNextCommand();
			while (rdata.Command == SytezoCommunication.PacketIds.ValueList)
			{
				UInt32 foundDataPointId = BitConverter.ToUInt32(rdata.Data, 0);
				var streamingValue = SytezoDataValue.FromBytes(rdata.Data, 4);
				// A MomentRaw of 0 means the server found no value, which is returned as null.
				result.Add(foundDataPointId, streamingValue.MomentRaw == 0 ? null : (SytezoDataValue?)streamingValue);
				rdata = Communication.RetrieveNextCommand();
			}
			return result;
		}

		/// <summary>
		/// Retrieve the period of stored values for the selected data point(s). Used with raw-streaming data
		/// </summary>
		/// <returns>Dictionary with datapoint ids as keys, and value periods as value (array of two values, first the earliest value and then the last)</returns>
		public Dictionary<uint, SytezoDataValue[]> RetrieveValuePeriod()
		{
			byte[] OpCodes = new byte[9];
			Buffer.BlockCopy(BitConverter.GetBytes(0UL), 0, OpCodes, 0, 8);
			OpCodes[8] = 3;
			Communication.SendCommand(34, OpCodes);
			Dictionary<uint, SytezoDataValue[]> result = new Dictionary<uint, SytezoDataValue[]>();

			var rdata = Communication.RetrieveNextCommand();
			while (rdata.Command == SytezoCommunication.PacketIds.ValueList)
			{
				UInt32 foundDataPointId = BitConverter.ToUInt32(rdata.Data, 0);
				// The reply holds the id followed by two 16-byte values, at offsets 4 and 20.
				var startTime = SytezoDataValue.FromBytes(rdata.Data, 4);
				var finalTime = SytezoDataValue.FromBytes(rdata.Data, 20);
				result.Add(foundDataPointId, new SytezoDataValue[] { startTime, finalTime });
				rdata = Communication.RetrieveNextCommand();
			}
			return result;
		}

		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="moment">The date and time of the data value</param>
		/// <param name="value">Numeric value</param>
		/// <param name="tag">Data point tag (optional). Not used when updating. Only used when inserting values.</param>
		public Sytezo AddValue(DateTime moment, double value, string tag = null)
		{
			return AddValue(new SytezoDataValue() { Moment = moment, Value = value }, tag);
		}

		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="values">Values</param>
		/// <param name="tag">Data point tag (optional). Not used when updating. Only used when inserting values.</param>
		public Sytezo AddValue(List<SytezoDataValue> values, string tag = null)
		{
			string useTag = GetDataValuesTag(tag);
			dataValuesToWrite[useTag].AddRange(values);
			return this;
		}

		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="dataValue">A data value</param>
		/// <param name="tag">Data point tag (optional). Not used when updating. Only used when inserting values.</param>
		public Sytezo AddValue(SytezoDataValue dataValue, string tag = null)
		{
			string useTag = GetDataValuesTag(tag);
			dataValuesToWrite[useTag].Add(dataValue);
			return this;
		}


		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="moment">The date and time of the data value</param>
		/// <param name="value">Numeric value</param>
		/// <param name="dataPointId">Specify the data point id explicitly</param>
		public Sytezo AddValue(DateTime moment, double value, uint dataPointId)
		{
			return AddValue(new SytezoDataValue() { Moment = moment, Value = value }, dataPointId);
		}

		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="dataValue">A data value</param>
		/// <param name="dataPointId">Specify the datapoint id (instead of tag) explicitly</param>
		public Sytezo AddValue(SytezoDataValue dataValue, uint dataPointId)
		{
			string useTag = GetDataValuesTag(null, dataPointId);
			dataValuesToWrite[useTag].Add(dataValue);
			return this;
		}

		/// <summary>
		/// Prepare a data value to be written in selected data point(s)
		/// </summary>
		/// <param name="values">Values</param>
		/// <param name="dataPointId">Specify the datapoint id (instead of tag) explicitly</param>
		public Sytezo AddValue(List<SytezoDataValue> values, uint dataPointId)
		{
			string useTag = GetDataValuesTag(null, dataPointId);
			dataValuesToWrite[useTag].AddRange(values);
			return this;
		}

		/// <summary>
		/// Picks the queue key for a value, in this order: explicit tag, explicit id (0 counts as
		/// "not given"), current filter, then the current id selection joined with commas. The key
		/// is fixed when the value is added, so a later Select does not retarget values that are
		/// already queued. Keys starting with "**DATAPOINTID=" are parsed back into id lists by
		/// CommitValues, so a tag with that prefix would be read as ids.
		/// </summary>
		private string GetDataValuesTag(string tag = null, uint dataPointId = 0)
		{
			if (tag == null)
			{
				tag = dataPointId > 0 ? "**DATAPOINTID=" + dataPointId.ToString() :
					currentFilter ?? "**DATAPOINTID=" + String.Join(",", currentDataPointIds);
			}
			if (!dataValuesToWrite.ContainsKey(tag))
			{
				dataValuesToWrite.Add(tag, new List<SytezoDataValue>());
			}
			return tag;
		}

		/// <summary>
		/// Delete values from the selected data point(s)
		/// </summary>
		/// <param name="from">From moment</param>
		/// <param name="till">Until moment</param>
		public Sytezo DeleteValues(DateTime from, DateTime till)
		{
			// When counts are enabled, the count request precedes the delete, and exactly one
			// status reply is read. The counters are overwritten here, not summed.
			if (EnableLastAffectedValuesCount)
			{
				Communication.SendCommand(52, new byte[0]);
			}
			if (from < epoch)
			{
				from = epoch.AddSeconds(1);
			}
			byte[] OpCodes = new byte[16];
			Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64((from - epoch).TotalSeconds)), 0, OpCodes, 0, 8);
			Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToUInt64((till - epoch).TotalSeconds)), 0, OpCodes, 8, 8);
			Communication.SendCommand(27, OpCodes);
			if (EnableLastAffectedValuesCount)
			{
				var affectedCounts = CheckDataStatus(Communication.RetrieveNextCommand());
				LastAffectedValuesCount = affectedCounts.Item1;
				LastAffectedDataPointCount = affectedCounts.Item2;
			}
			return this;
		}

		/// <summary>
		/// Writes the data values to the selected data point
		/// </summary>
		/// <param name="insertMethod">If values already exist, should they be replaced, or only new ones inserted
		/// (The actual value is just ignored if already exists).</param>
		/// <param name="bulkFinished">If true, the bulk was finished and values added to actual storage</param>
		public Sytezo CommitValues(InsertMethod insertMethod = InsertMethod.DontDeleteExistingValues, bool bulkFinished = true)
		{
			// The counters are reset here and then summed over every chunk of every key.
			LastAffectedValuesCount = 0;
			LastAffectedDataPointCount = 0;
			// The request for affected counts has to go out before the write commands. Each write
			// is then answered by one status packet, which CheckDataStatus reads below.
			if (EnableLastAffectedValuesCount)
			{
				Communication.SendCommand(52, new byte[0]);
			}

			// The buffer size is requested only when some queued list holds more than 50,000
			// values. A nonzero answer is cached for the life of this instance. If the reply is
			// not a 4-byte RequestBufferSize packet, the size stays 0 and is asked for again on
			// the next large commit.
			if (BufferSizeServer == 0 && dataValuesToWrite.Count > 0)
			{
				if (dataValuesToWrite.Max(a => a.Value.Count) > 50000)
				{
					Communication.SendCommand(28, new byte[0]);
					var data = Communication.RetrieveNextCommand();
					if (data.Command == SytezoCommunication.PacketIds.RequestBufferSize && data.Data.Length == 4)
					{
						BufferSizeServer = BitConverter.ToUInt32(data.Data, 0);
					}
				}
			}
			// The server reports its buffer size in bytes and each value takes 16 bytes, so the
			// chunk size is the buffer size divided by 16, less a margin of 50. Example: a
			// 1,048,576 byte buffer gives 65,536 - 50 = 65,486 values per write command. While the
			// size is unknown (0), chunks of 50,000 values are used.
			int maxQuerySize = BufferSizeServer == 0 ? 50000 : (int)Math.Floor(BufferSizeServer / 16.0) - 50;

			// Each key is selected again on the server before its values are sent. As a side
			// effect, the selection left after CommitValues is the one for the last key written.
			foreach (var data in dataValuesToWrite)
			{
				if (data.Key.StartsWith("**DATAPOINTID="))
				{
					// 14 is the length of the "**DATAPOINTID=" prefix. The rest is the
					// comma-separated id list built by GetDataValuesTag.
					var ids = data.Key.Substring(14).Split(',').Select(a => uint.Parse(a)).ToArray();
					Select(ids);
				}
				else
				{
					Select(data.Key);
				}
				bool firstInsert = true;
				while (data.Value.Count > 0)
				{
					int querySize = data.Value.Count > maxQuerySize ? maxQuerySize : data.Value.Count;
					// Payload layout: one insert-method byte followed by 16 bytes per value.
					// Example: 3 values give 1 + 48 = 49 bytes.
					byte[] OpCodes = new byte[1 + (querySize * 16)];
					OpCodes[0] = (byte)insertMethod;
					// With DeleteAllValues, only the first chunk for a key carries the delete
					// flag. Later chunks use DontDeleteExistingValues so they do not wipe the
					// values written by earlier chunks of the same commit.
					if (!firstInsert && insertMethod == InsertMethod.DeleteAllValues)
					{
						// don't delete values when multiple queries, delete only first
						OpCodes[0] = (byte)InsertMethod.DontDeleteExistingValues;
					}
					for (int i = 0; i < querySize; i++)
					{
						Buffer.BlockCopy(data.Value[i].GetBytes(), 0, OpCodes, 1 + (i * 16), 16);
					}
					// This consumes the queued list, which ends the loop. AddValue copies values
					// into these internal lists, so caller lists are not changed. If a send
					// throws, chunks already removed are gone and the rest stay queued, because
					// Clear below is not reached.
					data.Value.RemoveRange(0, querySize);
					Communication.SendCommand(21, OpCodes);
					firstInsert = false;
					if (EnableLastAffectedValuesCount)
					{
						var affectedCounts = CheckDataStatus(Communication.RetrieveNextCommand());
						LastAffectedValuesCount += affectedCounts.Item1;
						LastAffectedDataPointCount += affectedCounts.Item2;
					}
				}
			}
			dataValuesToWrite.Clear();

			// A bulk write is finished by sending the method byte alone, with no values. The loop
			// then polls command 50 every 500 ms until the first status byte is 0, and throws if
			// the reply is not a non-empty CustomMessageReceived packet.
			if ((insertMethod == InsertMethod.BulkInsert || insertMethod == InsertMethod.BulkInsertDirect) & bulkFinished)
			{
				// Commit the changes
				var OpCodes = new byte[1] { (byte)insertMethod };
				Communication.SendCommand(21, OpCodes);
				if (EnableLastAffectedValuesCount)
				{
					CheckDataStatus(Communication.RetrieveNextCommand());
				}
				// Wait for the bulk writing to end.
				SytezoCommunication.CommandData result;
				do
				{
					Thread.Sleep(500);
					Communication.SendCommand(50, new byte[0]);
					result = Communication.RetrieveNextCommand();
					if (result.Command != SytezoCommunication.PacketIds.CustomMessageReceived || result.Data.Length == 0)
					{
						throw new Exception("Could not retrieve the bulk insert status.");
					}
				} while (result.Data[0] != 0);
			}
			// When no status replies are read, a ping gives one round trip, so the call returns
			// only after a reply from the server. This is skipped for BulkInsert.
			if (!EnableLastAffectedValuesCount && insertMethod != InsertMethod.BulkInsert)
			{
				Ping();
			}
			return this;
		}

		/// <summary>
		/// Status reply layout: 4 bytes of affected values, 4 bytes of error code, then optionally
		/// 4 bytes of affected data points, which defaults to 0 when absent. The method throws on a
		/// different packet, on fewer than 8 bytes, or on a nonzero error code.
		/// </summary>
		private Tuple<long, long> CheckDataStatus(SytezoCommunication.CommandData statusResponse)
		{
			if (statusResponse.Command != SytezoCommunication.PacketIds.RequestAffectedValues || statusResponse.Data.Length < 8)
			{
				throw new Exception("Unexpected response: " + statusResponse.Command + ", Length: " + statusResponse.Data.Length);
			}
			UInt32 affectedCount = BitConverter.ToUInt32(statusResponse.Data, 0);
			UInt32 errorCode = BitConverter.ToUInt32(statusResponse.Data, 4);
			if (errorCode > 0)
			{
				throw new Exception("Data mutation error, code: " + errorCode);
			}

			UInt32 affectedRowCount = 0;
			if (statusResponse.Data.Length >= 12)
			{
				affectedRowCount = BitConverter.ToUInt32(statusResponse.Data, 8);
			}
			return Tuple.Create((long)affectedCount, (long)affectedRowCount);
		}


		/// <summary>
		/// Add a streaming value, with the current timestamp
		/// </summary>
		/// <param name="value">The double value to insert to the data point</param>
		public Sytezo AddStreamingValue(double value)
		{
			Communication.SendCommand(22, BitConverter.GetBytes(value));
			return this;
		}

		/// <summary>
		/// Fixes all known mistakes from database tables and values - should not normally be required.
		/// </summary>
		/// <param name="quickReorder">Skip value checks when possible, faster but leaves possible mistakes in DB</param>
		/// <param name="alsoRecalculate">Also recalculates all the calculation dependencies</param>
		public Sytezo Reorder(bool quickReorder = false, bool alsoRecalculate = false)
		{
			// Bit flags: 1 for quick reorder, 2 for recalculate. Both set gives 3.
			byte data = 0;
			if (quickReorder)
			{
				data = (byte)(data + 1);
			}
			if (alsoRecalculate)
			{
				data = (byte)(data + 2);
			}
			Communication.SendCommand(25, new byte[] { data });
			Communication.CallbackForNextCommand((a) => true);
			return this;
		}


		/// <summary>
		/// Create or update a user (user id 0 creates new user)
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="rights"></param>
		/// <param name="filter"></param>
		public SytezoUser CreateOrUpdateUser(uint userId, uint rights, string filter)
		{
			List<byte> OpCodes = new List<byte>();
			OpCodes.AddRange(BitConverter.GetBytes(userId));
			OpCodes.AddRange(BitConverter.GetBytes(rights));
			OpCodes.AddRange(Encoding.ASCII.GetBytes(filter));
			OpCodes.Add(0);
			Communication.SendCommand(60, OpCodes.ToArray());
			// The reply type is not checked before parsing.
			return SytezoUser.FromBytes(Communication.RetrieveNextCommand().Data, 0);
		}

		/// <summary>
		/// Retrieve users
		/// </summary>
		public List<SytezoUser> RetrieveUsers()
		{
			List<SytezoUser> records = new List<SytezoUser>();
			Communication.SendCommand(62, new byte[0]);
			var result = Communication.RetrieveNextCommand();
			while (result.Command == SytezoCommunication.PacketIds.UserInfo)
			{
				records.Add(SytezoUser.FromBytes(result.Data, 0));
				result = Communication.RetrieveNextCommand();
			}
			return records;
		}

		/// <summary>
		/// Delete a user
		/// </summary>
		/// <param name="userId"></param>
		public Sytezo DeleteUser(uint userId)
		{
			Communication.SendCommand(63, BitConverter.GetBytes(userId));
			// The reply is read and discarded so the next command's reply is not taken for this
			// one.
			Communication.RetrieveNextCommand();
			return this;
		}

		/// <summary>
		/// Retrieve change journal. The position is set correctly after calling the function, even for
		/// tags whose are not included in journal change list.
		/// </summary>
		/// <param name="position">Change journal position</param>
		/// <param name="filter">Data filter</param>
		/// <param name="combineResults">Combine results if multiple updates to specific data point are included</param>
		/// <returns></returns>
		public List<SytezoJournalLine> RetrieveChanges(ref UInt64 position, string filter, bool combineResults = true)
		{
			List<byte> OpCodes = new List<byte>();
			OpCodes.AddRange(BitConverter.GetBytes(position));
			OpCodes.Add((byte)(combineResults ? 1 : 0));
			// Without a filter no NUL is appended, so the payload ends after the combine byte.
			if (filter != null)
			{
				OpCodes.AddRange(Encoding.ASCII.GetBytes(filter));
				OpCodes.Add(0);
			}
			Communication.SendCommand(48, OpCodes.ToArray());
			var rdata = Communication.RetrieveNextCommand();
			// The first 8 bytes are the new journal position, which is updated even when no
			// records follow. The records are 32 bytes each.
			position = BitConverter.ToUInt64(rdata.Data, 0);
			List<SytezoJournalLine> records = new List<SytezoJournalLine>();
			for (int offset = 8; offset < rdata.Data.Length; offset += 32)
			{
				records.Add(SytezoJournalLine.FromBytes(rdata.Data, offset));
			}
			return records;
		}

		/// <summary>
		/// Retrieve change journal
		/// </summary>
		/// <param name="position">Change journal position</param>
		/// <param name="combineResults">Combine results if multiple updates to specific data point are included</param>
		/// <returns></returns>
		public List<SytezoJournalLine> RetrieveChanges(ref UInt64 position, bool combineResults = true)
		{
			return RetrieveChanges(ref position, null, combineResults);
		}

		/// <summary>
		/// Test the connection speed to the server
		/// </summary>
		/// <returns>Response time in milliseconds</returns>
		public Int64 Ping()
		{
			Stopwatch watch = Stopwatch.StartNew();
			Communication.SendCommand(201, new byte[0]);
			Communication.RetrieveNextCommand();
			watch.Stop();
			return watch.ElapsedMilliseconds;
		}

		/// <summary>
		/// Pause and unpause calculations in the server. Use this to measure the raw write speed.
		/// Disables automatic recalculation and hot links.
		/// </summary>
		/// <param name="newStatus">The new pause status</param>
		public void PauseCalculations(bool newStatus)
		{
			// Pausing returns without reading a reply. Unpausing polls every 500 ms until the
			// status byte is 0.
			Communication.SendCommand(35, new byte[] { (byte)(newStatus ? 1 : 0) });
			if (!newStatus)
			{
				SytezoCommunication.CommandData tmpResult;
				do
				{
					Thread.Sleep(500);
					Communication.SendCommand(50, new byte[0]);
					tmpResult = Communication.RetrieveNextCommand();
					if (tmpResult.Command != SytezoCommunication.PacketIds.CustomMessageReceived || tmpResult.Data.Length == 0)
					{
						throw new Exception("Could not retrieve the calculation status.");
					}
				} while (tmpResult.Data[0] != 0);
			}
		}

		/// <summary>
		/// Add cached aggregation
		/// </summary>
		/// <param name="aggregation">Aggregation method</param>
		/// <param name="interval">Interval in minutes</param>
		/// <param name="cacheLevel">How the cache should be updated</param>
		public void AddCaching(AggregationType aggregation, uint interval, CacheLevel cacheLevel)
		{
			// Payload of 6 bytes: aggregation (1), interval (4), cache level (1).
			List<byte> data = new List<byte>();
			data.Add((byte)aggregation);
			data.AddRange(BitConverter.GetBytes(interval));
			data.Add((byte)cacheLevel);
			Communication.SendCommand(80, data.ToArray());
			var result = Communication.RetrieveNextCommand();
			if (result.Command != SytezoCommunication.PacketIds.OperationSuccess)
			{
				throw new Exception("Error adding caching item (" + result.Command + ")");
			}
		}

		/// <summary>
		/// Retrieve caching aggregations
		/// </summary>
		public List<SytezoCaching> RetrieveCaching()
		{
			var retval = new List<SytezoCaching>();
			Communication.SendCommand(81, new byte[0]);
			var result = Communication.RetrieveNextCommand();
			while (result.Command == SytezoCommunication.PacketIds.ListCachingItem)
			{
				SytezoCaching cache = new SytezoCaching();
				// Record layout: id at 0, aggregation at 4, interval at 5 (4 bytes), cache level
				// at 9.
				cache.DataPointId = BitConverter.ToUInt32(result.Data, 0);
				cache.Aggregation = (AggregationType)result.Data[4];
				cache.Interval = BitConverter.ToUInt32(result.Data, 5);
				cache.CacheLevel = (CacheLevel)result.Data[9];
				retval.Add(cache);
				result = Communication.RetrieveNextCommand();
			}
			return retval;
		}

		/// <summary>
		/// Remove caching aggregation
		/// </summary>
		/// <param name="aggregation">Aggregation method</param>
		/// <param name="interval">Interval in minutes</param>
		public void RemoveCaching(AggregationType aggregation, uint interval, CacheLevel cacheLevel)
		{
			List<byte> data = new List<byte>();
			data.Add((byte)aggregation);
			data.AddRange(BitConverter.GetBytes(interval));
			data.Add((byte)cacheLevel);
			Communication.SendCommand(83, data.ToArray());
			var result = Communication.RetrieveNextCommand();
			if (result.Command != SytezoCommunication.PacketIds.OperationSuccess)
			{
				throw new Exception("Error removing caching item (" + result.Command + ")");
			}
		}

		/// <summary>
		/// Read a file from the server
		/// </summary>
		/// <param name="userFile">true = retrieve user file, false = retrieve system file</param>
		/// <param name="path">File to retrieve</param>
		/// <returns>File contents (ASCII)</returns>
		public byte[] RetrieveFile(bool userFile, string path)
		{
			List<byte> data = new List<byte>();
			// true maps to 0 and false to 1.
			data.Add((byte)(userFile ? 0 : 1));
			data.AddRange(Encoding.ASCII.GetBytes(path));
			data.Add(0);
			Communication.SendCommand(70, data.ToArray());
			var result = Communication.RetrieveNextCommand();
			if (result.Command != SytezoCommunication.PacketIds.RetrievedFile)
			{
				throw new Exception("Error receiving file");
			}
			return result.Data;
		}

		/// <summary>
		/// Save a file to the server
		/// </summary>
		/// <param name="userFile">true = store user file, false = store system file</param>
		/// <param name="path">File to store</param>
		/// <param name="contents"></param>
		public void SaveFile(bool userFile, string path, byte[] contents)
		{
			List<byte> data = new List<byte>();
			data.Add((byte)(userFile ? 0 : 1));
			data.AddRange(Encoding.ASCII.GetBytes(path));
			data.Add(0);
			// The contents follow the NUL-terminated path directly, with no length field.
			data.AddRange(contents);
			Communication.SendCommand(72, data.ToArray());
			var result = Communication.RetrieveNextCommand();
			if (result.Command != SytezoCommunication.PacketIds.StoredFile)
			{
				throw new Exception("Error saving file");
			}
		}

		/// <summary>
		/// Shuts down the client. Called when the client is disposed.
		/// </summary>
		public void Dispose()
		{
			Communication.Dispose();
		}

		/// <summary>
		/// 0 is reserved: it maps to MinValue or MaxValue instead of the epoch, and
		/// DateTimeToNumber maps both back to 0. Larger numbers are capped at the constant before
		/// conversion.
		/// </summary>
		internal static DateTime NumberToDateTime(UInt64 number, bool zeroIsMinDate = true)
		{
			if (number > 32500915200)
			{
				number = 32500915200;
			}
			if (number == 0)
			{
				if (zeroIsMinDate)
				{
					return DateTime.MinValue;
				}
				else
				{
					return DateTime.MaxValue;
				}
			}
			return epoch.AddSeconds(number);
		}

		internal static UInt64 DateTimeToNumber(DateTime dateTime)
		{
			// Dates before the epoch, MinValue and MaxValue all encode as 0. Fractional seconds
			// are rounded by Convert.
			if (dateTime < epoch || dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
			{
				return 0;
			}
			return Convert.ToUInt64((dateTime - epoch).TotalSeconds);
		}

		/// <summary>
		/// These types are serialized by DataContract, so member names form the serialized names
		/// and renaming them changes the format.
		/// </summary>
		[DataContract]
		internal class DataIndex
		{
			[DataMember]
			public DataIndexItem[] Configs { get; set; }
		}

		[DataContract]
		internal class DataIndexItem
		{
			[DataMember]
			public Int64 Id { get; set; }
			[DataMember]
			public string Title { get; set; }
			[DataMember]
			public string API { get; set; }
		}

		[DataContract]
		internal class DataSettings
		{
			[DataMember]
			public string API { get; set; }
			[DataMember]
			public string Title { get; set; }
			[DataMember]
			public string FileType { get; set; }
			[DataMember]
			public string Encoding { get; set; }
			[DataMember]
			public string TimeZone { get; set; }
			[DataMember]
			public string Delimiter { get; set; }
			[DataMember]
			public string IdentifierPrefix { get; set; }
			[DataMember]
			public string IdentifierPostfix { get; set; }
			[DataMember]
			public int HeaderLineRow { get; set; }
			[DataMember]
			public InsertMethod InsertMethod { get; set; }
			[DataMember]
			public bool CreateMissingDataPoints { get; set; }
			[DataMember]
			public List<DataSettingsColumn> Columns { get; set; }
		}

		[DataContract]
		internal class DataSettingsColumn
		{
			[DataMember]
			public string Type { get; set; }
			[DataMember]
			public string Position { get; set; }
		}

	}

}
