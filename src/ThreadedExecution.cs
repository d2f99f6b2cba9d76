using System;
using System.Threading.Tasks;

namespace BVHCompress
{
    /// <summary>
    /// Calls a body once for every item on several threads at once and returns the results in the
    /// items' order.
    /// </summary>
    public class ThreadedExecution<TIn, TOut>
    {
        public delegate TOut ExecBody(TIn item, object[] args);

        private TIn[] items;
        private ExecBody body;
        private int threads;
        private object[] parameters;

        public ThreadedExecution(TIn[] items, ExecBody body)
            : this(items, body, -1)
        {
        }

        /// <summary>
        /// threads -1 means one worker per processor; args reach every call of body.
        /// </summary>
        public ThreadedExecution(TIn[] items, ExecBody body, int threads, params object[] args)
        {
            this.items = items;
            this.body = body;
            this.threads = threads;
            this.parameters = args;
        }

        public object[] Params
        {
            get { return parameters; }
            set { parameters = value; }
        }

        /// <summary>
        /// Returns when every call is done; result i belongs to items[i].
        /// </summary>
        public TOut[] Execute()
        {
            TOut[] results = new TOut[items.Length];
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = threads > 0 ? threads : Environment.ProcessorCount;
            Parallel.For(0, items.Length, options, i => results[i] = body(items[i], parameters));
            return results;
        }
    }

    /// <summary>
    /// Calls a body once for every index from … to − 1 on several threads at once.
    /// </summary>
    public class ThreadedExecution
    {
        public delegate void ExecBody(int index);

        private int from;
        private int to;
        private ExecBody body;

        public ThreadedExecution(int from, int to, ExecBody body)
        {
            this.from = from;
            this.to = to;
            this.body = body;
        }

        public void Execute()
        {
            Parallel.For(from, to, i => body(i));
        }
    }
}
