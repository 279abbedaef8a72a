// Windows Forms under Mono share one message loop and the tests share one stand-in server: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
