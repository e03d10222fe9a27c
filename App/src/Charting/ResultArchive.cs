/*
 * Opens a result archive on a worker thread, records every sample's time up front, and then serves
 * single samples and downsampled trend series from it. Sample reads share one reader under a lock
 * and reuse the last sample when the same index is asked for again. Trend reads open a second
 * reader on the same path, one trend at a time, and check that it holds the same run. Retire marks
 * the archive once and disposes the shared reader under the same lock, so reads that run
 * afterwards return null.
 */
namespace Charting
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using FENTEVIK.Exchange;
	sealed class ResultArchive
	{
		/// <summary>
		/// Set to 1 by Retire and read with Volatile.Read, so reads on other threads see the change
		/// without taking the lock.
		/// </summary>
		private int retired;
		/// <summary>
		/// One-entry cache guarded by readLock; it starts as Initial, so a first read of index 0
		/// needs no disk access.
		/// </summary>
		private ResultArchive.IndexedSample lastSample;
		public ResultArchiveReader Reader { get { return this.reader; } private set { this.reader = value; } }
		public string Path { get { return this.path; } private set { this.path = value; } }
		public ResultArchive.IndexedSample Initial { get { return this.initial; } private set { this.initial = value; } }
		public double[] RecordedTimes { get { return this.recordedTimes; } private set { this.recordedTimes = value; } }
		private ResultArchiveReader reader;
		private string path;
		private ResultArchive.IndexedSample initial;
		private double[] recordedTimes;
		private readonly object readLock = new object();
		/// <summary>
		/// Lets one trend scan run at a time; other callers wait asynchronously and can cancel
		/// while waiting.
		/// </summary>
		private readonly System.Threading.SemaphoreSlim trendGate = new System.Threading.SemaphoreSlim(1, 1);
		private ResultArchive() { }
		public static Task<ResultArchive> OpenAsync(string path)
		{
			return Task.Run(delegate
			{
				ResultArchiveReader reader = new ResultArchiveReader(path);
				try
				{
					double[] recordedTimes = new double[reader.Manifest.SampleCount];
					for (int i = 0; i < recordedTimes.Length; i++)
					{
						// With variables present, ReadValue's out parameter supplies the time and
						// its returned text is ignored; otherwise the full sample is read for its
						// time.
						if (reader.Manifest.Variables.Count > 0)
						{
							reader.ReadValue(i, 0, out recordedTimes[i]);
						}
						else
						{
							recordedTimes[i] = reader.ReadSample(i).TimeSeconds;
						}
					}
					// This still runs when SampleCount is 0; any exception here or in the loop
					// disposes the reader before it is rethrown.
					IndexedSample initial = new IndexedSample { Index = 0, Sample = reader.ReadSample(0) };
					return new ResultArchive { Reader = reader, Path = path, Initial = initial, lastSample = initial, RecordedTimes = recordedTimes };
				}
				catch
				{
					reader.Dispose();
					throw;
				}
			});
		}
		/// <summary>
		/// Index wins over time; time is used only when index is null, and having both null makes
		/// time.Value throw. Returns null once retired or when obsolete reports the request is
		/// stale.
		/// </summary>
		public Task<IndexedSample> ReadAsync(int? index, double? time, Func<bool> obsolete)
		{
			return Task.Run(delegate
			{
				if (Volatile.Read(ref this.retired) != 0 || obsolete())
				{
					return null;
				}
				lock (this.readLock)
				{
					// Checked again after the lock wait, since a request may be superseded or the
					// reader disposed while it is queued.
					if (Volatile.Read(ref this.retired) != 0 || obsolete())
					{
						return null;
					}
					int resolved = index ?? this.Reader.FindSampleAtOrBefore(time.Value);
					if (this.lastSample != null && this.lastSample.Index == resolved)
					{
						return this.lastSample;
					}
					IndexedSample sample = new IndexedSample { Index = resolved, Sample = this.Reader.ReadSample(resolved) };
					this.lastSample = sample;
					return sample;
				}
			});
		}
		public async Task<TrendSeries> ReadTrendAsync(int column, CancellationToken token)
		{
			await this.trendGate.WaitAsync(token).ConfigureAwait(false);
			try
			{
				return await Task.Run(() =>
				{
					token.ThrowIfCancellationRequested();
					using (ResultArchiveReader reader = new ResultArchiveReader(this.Path))
					{
						// Makes sure the file at Path still holds the run that the shared reader
						// opened.
						if (reader.Manifest.RunId != this.Reader.Manifest.RunId)
						{
							throw new InvalidDataException(App.Strings.StringTable.Oc());
						}
						// Bucket size is the sample count divided by 2000, rounded up, with a
						// minimum of 1: 5000 samples give (5000+1999)/2000 = 3, and 0 samples give
						// 1.
						TrendDownsampler buckets = new TrendDownsampler(Math.Max(1, (reader.Manifest.SampleCount + 1999) / 2000));
						for (int i = 0; i < reader.Manifest.SampleCount; i++)
						{
							token.ThrowIfCancellationRequested();
							string valueText = reader.ReadValue(i, column, out double time);
							// NaN and infinite values count as non-numeric; "true" or "false"
							// become 1 or 0, and any other text becomes NaN, which marks a gap.
							bool numeric = double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && !double.IsNaN(value) && !double.IsInfinity(value);
							if (!numeric && bool.TryParse(valueText, out bool flag))
							{
								value = flag ? 1.0 : 0.0;
								numeric = true;
							}
							buckets.Add(time, numeric ? value : double.NaN);
						}
						return buckets.Complete();
					}
				}, token).ConfigureAwait(false);
			}
			finally
			{
				// Released in finally, so a cancelled or failed scan does not block later trend
				// reads.
				this.trendGate.Release();
			}
		}
		public Task Retire()
		{
			// Only the first call disposes the reader; repeated calls get a completed task.
			if (Interlocked.Exchange(ref retired, 1) != 0)
			{
				return Task.CompletedTask;
			}
			return Task.Run(delegate
			{
				// Waits for any sample read already holding the lock before disposing.
				lock (this.readLock)
				{
					this.Reader.Dispose();
				}
			});
		}
		internal sealed class IndexedSample
		{
			public int Index;
			public ResultSample Sample;
		}
		internal sealed class TrendSeries
		{
			public double[] Times;
			public double[] Values;
			public int Stride;
		}
		internal sealed class TrendDownsampler
		{
			private readonly int bucketSize;
			private int count;
			private long nextIndex;
			private TrendPoint first;
			private TrendPoint last;
			private TrendPoint min;
			private TrendPoint max;
			private bool hasRange;
			private readonly List<TrendPoint> pending = new List<TrendPoint>();
			private readonly List<double> times = new List<double>();
			private readonly List<double> values = new List<double>();
			public TrendDownsampler(int bucketSize) { this.bucketSize = Math.Max(1, bucketSize); }
			public void Add(double time, double value)
			{
				TrendPoint sample = new TrendPoint { Index = this.nextIndex++, Time = time, Value = value };
				if (this.count == 0)
				{
					this.first = sample;
				}
				else if (double.IsNaN(this.last.Value) != double.IsNaN(value))
				{
					// Keeps both points on either side of a switch between a gap and a value, so
					// the gap's edges survive downsampling.
					this.pending.Add(this.last);
					this.pending.Add(sample);
				}
				if (!double.IsNaN(value))
				{
					// Min and max track only non-NaN values; hasRange stays false for an all-NaN
					// bucket.
					if (!this.hasRange || value < this.min.Value)
					{
						this.min = sample;
					}
					if (!this.hasRange || value > this.max.Value)
					{
						this.max = sample;
					}
					this.hasRange = true;
				}
				this.last = sample;
				if (++this.count == this.bucketSize)
				{
					this.Flush();
				}
			}
			private void Flush()
			{
				if (this.count == 0)
				{
					return;
				}
				this.pending.Add(this.first);
				this.pending.Add(this.last);
				if (this.hasRange)
				{
					this.pending.Add(this.min);
					this.pending.Add(this.max);
				}
				// Sorting by Index restores input order and makes duplicates adjacent so they are
				// skipped. For values 5, 2, 7: first=0, min=1, last=max=2, giving points 0, 1, 2.
				this.pending.Sort((left, right) => left.Index.CompareTo(right.Index));
				long lastIndex = -1;
				foreach (TrendPoint sample in this.pending)
				{
					if (sample.Index != lastIndex)
					{
						this.times.Add(sample.Time);
						this.values.Add(sample.Value);
						lastIndex = sample.Index;
					}
				}
				this.pending.Clear();
				this.count = 0;
				this.hasRange = false;
			}
			public TrendSeries Complete()
			{
				// Flushes a final bucket that may be only partly filled.
				this.Flush();
				return new TrendSeries { Times = this.times.ToArray(), Values = this.values.ToArray(), Stride = this.bucketSize };
			}
			private struct TrendPoint
			{
				public long Index;
				public double Time;
				public double Value;
			}
		}
	}
}
