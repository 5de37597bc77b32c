/*
 * Stress benchmark that pushes one shared 500-byte message through several observer pipelines and
 * ranks the pipelines by elapsed time. Main asks which of four tests to run. Each queue test runs
 * MeasureRatios over every reader/writer pair from one up to the processor count, building a
 * QueueSubject over a fresh collection. The Subject test runs the same grid over a plain Subject.
 * MeasureIterations repeats MeasureAction three times with GC counts taken around it, and
 * RunIteration posts the messages in parallel, then blocks on a shared CountdownEvent that
 * ObserverStub signals once per message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Privero.Samples;
using System.Reactive.Disposables;
using System.Collections;
using System.Reactive;
using System.Reactive.Contrib;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Privero.Samples
{
  class Program
  {
    const RxQueueBehaviors BEHAVIORS =
      RxQueueBehaviors.RaceConditionDetector;
    /// <summary>
    /// Size in bytes of the shared message; MessageFactory allocates its buffer from this value, so
    /// changing it changes every test.
    /// </summary>
    internal const int BUFFER_SIZE = 500;
    const int GC_FIRST_THRESHOLD = 0;
    /// <summary>
    /// A generation-2 collection count above this within one timed run turns the row background
    /// dark red.
    /// </summary>
    const int GC_SECOND_THRESHOLD = 80;
    const int MESSAGES_PER_ITERATION = 1000000;
    const int ITERATION = 3;
    static readonly IScheduler _subjectScheduler = Scheduler.Immediate;
    /// <summary>
    /// Shared by every test and observer; its initial count equals the message count, so one full
    /// iteration brings it to zero.
    /// </summary>
    static CountdownEvent _countdownEvent = new CountdownEvent(MESSAGES_PER_ITERATION);
    static int _lineNumber = 0;
    static bool _hasCollect1 = false;
    static bool _hasCollect2 = false;
    /// <summary>
    /// Keyed by average seconds, so the final listing runs from fastest to slowest configuration.
    /// </summary>
    static SortedList<double, string> _perfTable = new SortedList<double, string>();
    /// <summary>
    /// Holds the per-iteration times of the current grid cell; it is averaged and cleared after
    /// each cell.
    /// </summary>
    static List<double> _currentMesure = new List<double>();

    static void Main(string[] args)
    {
      Console.WriteLine("GC Server = {0}", GCSettings.IsServerGC);
      // Raises the thread pool minimum so parallel writers and readers get threads without waiting
      // for the pool to grow.
      ThreadPool.SetMinThreads(10, 10);

      // The MB figure is total bytes times 1/1048576; for example, 500 × 1,000,000 × 3 = 1.5e9
      // bytes gives about 1,430.511 MB.
      Console.WriteLine("RxQ: Iteration = {0:N0}, Message size = {1:N0} , MB = {2:N3}",
          MESSAGES_PER_ITERATION,
          BUFFER_SIZE,
          BUFFER_SIZE * MESSAGES_PER_ITERATION * 0.000000953674316 * ITERATION);
      Console.WriteLine("Press any key to start");
      Console.ReadKey();
      Console.WriteLine("GC Memory = {0:N3}",
        GC.GetTotalMemory(true) / 1024 / 1024d);

      Console.WriteLine("\r\nRun ConcurrentStack test");
      // A test runs only when the pressed key is lowercase 'y'; any other key skips it.
      if (Console.ReadKey().KeyChar == 'y')
      {
        MeasureRatios<ConcurrentStack<RxQueueItem<byte[]>>>();
      }

      Console.WriteLine();
      Console.WriteLine("\r\nRun ConcurrentBag test");
      if (Console.ReadKey().KeyChar == 'y')
      {
        MeasureRatios<ConcurrentBag<RxQueueItem<byte[]>>>();
      }

      Console.WriteLine();
      Console.WriteLine("\r\nRun ConcurrentQueue test");
      if (Console.ReadKey().KeyChar == 'y')
      {
        MeasureRatios<ConcurrentQueue<RxQueueItem<byte[]>>>();
      }

      Console.WriteLine();
      Console.WriteLine("\r\nRun Subject test");
      if (Console.ReadKey().KeyChar == 'y')
      {
        MeasureRatiosSubject<byte[]>();
      }

      Console.WriteLine();

      Console.ResetColor();
      Console.WriteLine("Complete");
      int counter = 0;
      // Sorted keys put the smallest average time first, and the counter numbers the ranks from 0.
      foreach (KeyValuePair<double, string> perfInfo in _perfTable)
      {
        Console.WriteLine("{0}\t: {1} = {2}",
          counter++,
          perfInfo.Value,
          perfInfo.Key.ToString("N3"));
      }

      Console.ReadLine();
    }
    static void MeasureRatiosSubject<T>()
    {
      int lastReadCount = 0;
      Console.BackgroundColor = ConsoleColor.DarkBlue;
      Console.ForegroundColor = ConsoleColor.White;
      // Strips the generic arity marker so the label reads "Byte[]" rather than the raw CLR name.
      string type = typeof(T).Name.Replace("`1", string.Empty);
      Console.WriteLine(type);
      Console.ResetColor();
      // Walks a square grid of reader and writer counts; on a 4-core machine that is 16 cells,
      // each measured three times.
      for (int amountOfReadParallelisme = 1;
            amountOfReadParallelisme <= Environment.ProcessorCount;
            amountOfReadParallelisme++)
      {
        int lastWriteCount = 0;
        if (lastReadCount != amountOfReadParallelisme)
        {
          lastReadCount = amountOfReadParallelisme;
          Console.ForegroundColor = ConsoleColor.Green;
          Console.WriteLine("Subject<T>: Read {0}",
            amountOfReadParallelisme);
          Console.ResetColor();

          for (int amountOfWriteParallelisme = 1;
                amountOfWriteParallelisme <= Environment.ProcessorCount;
                amountOfWriteParallelisme++)
          {
            if (lastWriteCount != amountOfWriteParallelisme)
            {
              lastWriteCount = amountOfWriteParallelisme;
              Console.ForegroundColor = ConsoleColor.Magenta;
              Console.WriteLine("\tWrite {0}",
                amountOfWriteParallelisme);
              Console.ResetColor();

              var subject = new Subject<byte[]>();
              // With the immediate scheduler the observer runs synchronously on each writer thread
              // inside OnNext; any other scheduler would add an ObserveOn hop.
              IObservable<byte[]> observable = (_subjectScheduler == Scheduler.Immediate ?
                  subject :
                  subject.ObserveOn(_subjectScheduler));

              ObserverStub observer = new ObserverStub(_countdownEvent);
              observable.Subscribe(observer);
              MeasureIterations(subject, amountOfWriteParallelisme);
              string measureKey = string.Format("{0}, Readers = {1}, Writers = {2}",
                type,
                amountOfReadParallelisme,
                amountOfWriteParallelisme);

              // Averages the three iteration times of this cell.
              var currentPerf = _currentMesure.Average();
              // Two cells with exactly the same average would collide as SortedList keys, and Add
              // would throw, so the labels are joined with " AND " instead.
              if (_perfTable.ContainsKey(currentPerf))
              {
                _perfTable[currentPerf] = _perfTable[currentPerf] + " AND " + measureKey;
              }
              else
              {
                _perfTable.Add(currentPerf, measureKey);
              }
              _currentMesure.Clear();
            }
          }
          Console.WriteLine();
        }
      }
      Console.WriteLine("--------------------------------------------------------------");
      Console.WriteLine();
    }
    static void MeasureRatios<T>()
      where T : IProducerConsumerCollection<RxQueueItem<byte[]>>,
                new()
    {
      int lastReadCount = 0;
      Console.BackgroundColor = ConsoleColor.DarkBlue;
      Console.ForegroundColor = ConsoleColor.White;
      string type = typeof(T).Name.Replace("`1", string.Empty);
      Console.WriteLine(type);
      Console.ResetColor();
      for (int amountOfReadParallelisme = 1;
            amountOfReadParallelisme <= Environment.ProcessorCount;
            amountOfReadParallelisme++)
        {
        int lastWriteCount = 0;
        if (lastReadCount != amountOfReadParallelisme)
        {
          lastReadCount = amountOfReadParallelisme;
          Console.ForegroundColor = ConsoleColor.Green;
          Console.WriteLine("{0}: Read {1}",
            type,
            amountOfReadParallelisme);
          Console.ResetColor();

          for (int amountOfWriteParallelisme = 1;
                amountOfWriteParallelisme <= Environment.ProcessorCount;
                amountOfWriteParallelisme++)
          {
            if (lastWriteCount != amountOfWriteParallelisme)
            {
              lastWriteCount = amountOfWriteParallelisme;
              Console.ForegroundColor = ConsoleColor.Magenta;
              Console.WriteLine("\tWrite {0}",
                amountOfWriteParallelisme);
              Console.ResetColor();
              // A fresh collection per cell keeps leftover items from one configuration out of the
              // next.
              IProducerConsumerCollection<RxQueueItem<byte[]>> collection = new T();
              // The reader count is passed to the queue subject, and disposing it at the end of
              // the using block closes that queue before the next cell.
              using (var subject = QueueSubject<byte[]>.Create(
                              collection,
                              BEHAVIORS,
                              amountOfReadParallelisme, "Test"))
              {
                ObserverStub observer = new ObserverStub(_countdownEvent);
                // Subscribing before MeasureIterations matters: messages posted with no observer
                // would never signal the countdown, and the wait would not finish.
                subject.Subscribe(observer);
                MeasureIterations(subject, amountOfWriteParallelisme);
              }
              string measureKey = string.Format("{0}, Readers = {1}, Writers = {2}",
                type,
                amountOfReadParallelisme,
                amountOfWriteParallelisme);

              var currentPerf = _currentMesure.Average();
              if (_perfTable.ContainsKey(currentPerf))
              {
                _perfTable[currentPerf] = _perfTable[currentPerf] + " AND " + measureKey;
              }
              else
              {
                _perfTable.Add(currentPerf, measureKey);
              }
              _currentMesure.Clear();
            }
          }
          Console.WriteLine();
        }
      }
      Console.WriteLine("--------------------------------------------------------------");
      Console.WriteLine();
    }
    /// <summary>
    /// Each pass clears the GC flags, forces a full collection, times one run, then prints how many
    /// collections of each generation happened during it.
    /// </summary>
    static void MeasureIterations(IObserver<byte[]> subject,
      int amountOfAddParallelism)
    {
      for (int i = 0; i < ITERATION; i++)
      {
        _hasCollect1 = false;
        _hasCollect2 = false;
        Console.ResetColor();
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write("Start RxQ ({0}) ", (i + 1).ToString("00"));
        ResetColor();

        // Collecting, draining finalizers and collecting again also frees objects released by
        // finalizers, so the baseline counts start from a settled heap.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        int currentCollect0 = GC.CollectionCount(0);
        int currentCollect1 = GC.CollectionCount(1);
        int currentCollect2 = GC.CollectionCount(2);
        ResetColor();

        MeasureAction(subject, amountOfAddParallelism);
        int collectGap0 = GC.CollectionCount(0) - currentCollect0;
        int collectGap1 = GC.CollectionCount(1) - currentCollect1;
        int collectGap2 = GC.CollectionCount(2) - currentCollect2;

        // The flags are set only after the timed run, so the "Start" and time text of a pass use
        // normal colours and only the GC line shows the alert colours.
        _hasCollect1 = collectGap1 > 0;
        _hasCollect2 = collectGap2 > GC_SECOND_THRESHOLD;

        WriteGCState(
          collectGap0,
          collectGap1,
          collectGap2);

        // Advancing the line count alternates the plain row shading used by ResetColor.
        _lineNumber++;
        Thread.Yield();
      }
    }
    static void MeasureAction(IObserver<byte[]> subject, int amountOfAddParallelisme)
    {
      // The first call runs MessageFactory's static constructor, so the random fill of the buffer
      // is not included in the timing.
      MessageFactory.GetMessage();// prewarm
      var sw = new Stopwatch();

      sw.Start();
      RunIteration(subject, amountOfAddParallelisme);
      sw.Stop();
      // The measured time includes waiting for every message to reach the observer, not only
      // posting them.
      _currentMesure.Add(sw.Elapsed.TotalSeconds);
      // Reset restores the count to MESSAGES_PER_ITERATION so the next run can wait on it again.
      _countdownEvent.Reset();
      Console.Write("RxQ time = ");
      Console.ForegroundColor = ConsoleColor.DarkGreen;
      Console.BackgroundColor = ConsoleColor.White;

      Console.Write(sw.Elapsed.TotalSeconds.ToString("N3"));
      ResetColor();
      Console.Write(", ");
    }
    /// <summary>
    /// Posts MESSAGES_PER_ITERATION copies of the reference to one shared array, with at most
    /// amountOfAddParallelism concurrent writers.
    /// </summary>
    static void RunIteration(IObserver<byte[]> subject, int amountOfAddParallelism)
    {
      ParallelOptions options = new ParallelOptions();
      options.MaxDegreeOfParallelism = amountOfAddParallelism;
      Parallel.For(
        0,
        MESSAGES_PER_ITERATION,
        options,
        i =>
        {
          byte[] msg = MessageFactory.GetMessage();
          subject.OnNext(msg);
        });
      // Blocks with no timeout until ObserverStub has signalled once per message; if fewer
      // messages arrive, this call does not return.
      _countdownEvent.Wait();
    }
    static void WriteGCState(
      int collectGap0,
      int collectGap1,
      int collectGap2)
    {
      ResetColor();
      Console.Write("GC = ");
      SetDataColor();
      Console.Write(collectGap0);
      ResetColor();
      Console.Write(", ");
      SetDataColor();
      Console.Write(collectGap1);
      ResetColor();
      Console.Write(", ");
      SetDataColor();
      Console.Write(collectGap2);
      ResetColor();
      Console.Write(", Memory (MB) = ");
      Console.ForegroundColor = ConsoleColor.DarkBlue;
      Console.BackgroundColor = ConsoleColor.White;
      Console.WriteLine("{0:N3}",
        GC.GetTotalMemory(false) / 1024 / 1024d);
      ResetColor();
    }
    /// <summary>
    /// After heavy generation-2 activity only the text turns white, so it stays readable on the
    /// dark red background set by ResetColor.
    /// </summary>
    static void SetDataColor()
    {
      if (_hasCollect2)
      {
        Console.ForegroundColor = ConsoleColor.White;
        return;
      }
      Console.ForegroundColor = ConsoleColor.DarkBlue;
      Console.BackgroundColor = ConsoleColor.White;
    }
    /// <summary>
    /// Priority order: the dark red generation-2 alert, then the red generation-1 alert, then grey
    /// shading on even line counts; odd lines keep the console defaults.
    /// </summary>
    static void ResetColor()
    {
      Console.ResetColor();
      if (_hasCollect2)
      {
        Console.BackgroundColor = ConsoleColor.DarkRed;
        return;
      }
      if (_hasCollect1)
      {
        Console.BackgroundColor = ConsoleColor.Red;
        return;
      }
      if (_lineNumber % 2 == 0)
      {
        Console.ForegroundColor = ConsoleColor.Black;
        Console.BackgroundColor = ConsoleColor.DarkGray;
      }
    }
    /// <summary>
    /// Counts deliveries only: each OnNext decrements the shared CountdownEvent and the payload is
    /// ignored.
    /// </summary>
    class ObserverStub : IObserver<byte[]>
    {
      CountdownEvent _countdownEvent;
      public ObserverStub(CountdownEvent countdownEvent)
      {
        _countdownEvent = countdownEvent;
      }
      #region IObserver<byte[]> Members

      public void OnCompleted()
      {
        Console.ResetColor();
        Console.WriteLine("Completed");
      }

      /// <summary>
      /// Errors are dropped without action, so a failing pipeline shows up only as a wait that does
      /// not finish.
      /// </summary>
      public void OnError(Exception error)
      {
      }
      public void OnNext(byte[] value)
      {
        _countdownEvent.Signal();
      }

      #endregion
    }
  }
}
