// The library's start: stands in for the COM caller AmfFileDecoder was made for, as there is no COM
// here. It decodes FILE for BINTYPE and prints the result on one line.
using System;
using testAMF;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FILE BINTYPE");
    return 2;
}
Console.WriteLine(new AmfFileDecoder().AMFDecode(args[0], int.Parse(args[1])));
return 0;
