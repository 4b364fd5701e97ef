/*
 * Measures one transfer's bytes, both raw and as an uncompressed equivalent, and reports them into
 * a ScoreCounter. A Counter is built either with a fixed size, used when no progress is seen, or
 * with a resume offset plus total. Progress is fed in through UpdateTransfered. Flush, which may
 * repeat, and Dispose each add only what moved since the last report, and a backward jump in
 * progress subtracts the rolled-back amount.
 */
using System;


namespace amazon.lib
{
    /// <summary>
    /// Holds the same raw and uncompressed byte figures, element count and time that a Counter
    /// works with.
    /// </summary>
    struct CounterData
    {
        public int numElems;
        public long size;
        public long size2;
        public long time;
        public CounterData(long size, long size2, int numElems, long time) {
            this.size = size;
            this.size2 = size2;
            this.numElems = numElems;
            this.time = time;
        }
    }

    /// <summary>
    /// With a null scoreCounter, a Counter tracks values but reports nothing, though IsExpired
    /// still reads the ScoreCounter.
    /// </summary>
    public class Counter : IDisposable
    {
        ScoreCounter scoreCounter;
        long size;
        long size2;
        long startTimeMs;
        long transferred;
        long startTransfered;
        long transferred2;
        long startTransfered2;
        long beginTransfered;
        long beginTransfered2;
        long totalTransfered;
        int numElements;
        ScoreCounter.objType category;
        /// <summary>
        /// Fixed-size form: size and its uncompressed equivalent are reported whole if no progress
        /// is ever recorded.
        /// </summary>
        public Counter(long size, float compressRatio, ScoreCounter instance, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown) {
            scoreCounter = instance;
            this.size = size;
            this.size2 = ToUncompressedSize(size, compressRatio);
            this.numElements = numElements;
            startTimeMs = currentTimeMs;
            this.category = category;
        }
        /// <summary>
        /// Resume form: counting starts at startTransfered, so only bytes beyond it are reported.
        /// totalTransfered is used once Completed is set. size stays 0, so nothing is added when no
        /// progress arrives.
        /// </summary>
        public Counter(ScoreCounter instance, long startTransfered, long totalTransfered, float compressRatio, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown) {
            this.scoreCounter = instance;
            this.startTransfered = startTransfered;
            this.beginTransfered = this.startTransfered;
            this.startTransfered2 = ToUncompressedSize(startTransfered, compressRatio);
            this.beginTransfered2 = this.startTransfered2;
            this.totalTransfered = totalTransfered;
            this.numElements = numElements;
            this.startTimeMs = currentTimeMs;
            this.category = category;
        }
        /// <summary>
        /// The cast truncates toward zero: 1000 bytes at ratio 2.5 give 2500, and 3 bytes at ratio
        /// 0.5 give 1.
        /// </summary>
        public static long ToUncompressedSize(long bytes, float compressRatio) { return (long)(compressRatio * bytes); }
        public long Size {
            set {
                size = value;
            }
        }
        /// <summary>
        /// Age is measured on the ScoreCounter's stopwatch from startTimeMs; the result is true
        /// once the age exceeds lifeTime milliseconds.
        /// </summary>
        public bool IsExpired(long lifeTime) {
            return scoreCounter.stopWatch.ElapsedMilliseconds - startTimeMs > lifeTime;
        }
        /// <summary>
        /// Forward progress only records the new mark. A lower value means the transfer went back:
        /// the amount counted from beginTransfered past the new position is passed to Sub, and all
        /// marks restart at bytes. Example at ratio 2: begin 0, transferred 800 and bytes 300 give
        /// Sub(500, 1000) and marks of 300 and 600.
        /// </summary>
        public void UpdateTransfered(long bytes, float compressRatio) {
            if (transferred <= bytes) {
                transferred = bytes;
                transferred2 = ToUncompressedSize(transferred, compressRatio);
            }
            else {
                var b = bytes;
                var diff2 = ToUncompressedSize(b, compressRatio);
                if (scoreCounter != null) {
                    var diff = transferred - beginTransfered - b;
                    var diff2_ = transferred2 - beginTransfered2 - diff2;
                    scoreCounter.Sub(diff, diff2_, numElements, startTimeMs, category);
                }
                beginTransfered = startTransfered = transferred = b;
                beginTransfered2 = startTransfered2 = transferred2 = diff2;
            }
        }
        /// <summary>
        /// When set, Flush and Dispose measure both figures up to totalTransfered instead of the
        /// last transferred value.
        /// </summary>
        public bool Completed { get; set; }
        /// <summary>
        /// Adds the amount since startTransfered, or the fixed size when no positive mark was
        /// recorded. Example: start 200 and transferred 700 add 500; a fixed-size counter of 1000
        /// at ratio 2 with no progress adds 1000 and 2000.
        /// </summary>
        public void Dispose() {
            if (scoreCounter != null) {
                var diff = Completed ? totalTransfered : transferred;
                var diff2 = Completed ? totalTransfered : transferred2;
                scoreCounter.Add(diff > 0 ? diff - startTransfered : size, diff2 > 0 ? diff2 - startTransfered2 : size2, numElements, startTimeMs, category);
            }
        }
        /// <summary>
        /// Reports like Dispose, then moves the start marks to the current point so the next report
        /// adds only the increment. Example: transferred 400 flushes 400, and reaching 900 later
        /// adds 500.
        /// </summary>
        public void Flush() {
            if (scoreCounter != null) {
                var diff = Completed ? totalTransfered : transferred;
                var diff2 = Completed ? totalTransfered : transferred2;
                scoreCounter.Add(diff > 0 ? diff - startTransfered : size, diff2 > 0 ? diff2 - startTransfered2 : size2, numElements, startTimeMs, category);
            }
            startTransfered = Completed ? totalTransfered : transferred;
            startTransfered2 = Completed ? totalTransfered : transferred2;
            // With no progress, the fixed size has just been reported, so zeroing it keeps a later
            // Flush or Dispose from adding it again.
            if (startTransfered <= 0) size = 0;
            if (startTransfered2 <= 0) size2 = 0;
        }
    }
}
