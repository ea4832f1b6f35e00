// Stand-in for AutoCAD's .NET API: the host program and the tests drive the stand-in through its internals.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AcadHost")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Telrarex.Tests")]
