// Tests share process-wide state (the log4net repository, environment variables, files of the
// stand-ins): they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
