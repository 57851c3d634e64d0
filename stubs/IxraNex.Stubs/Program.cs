// Stand-ins: the portal server and the ADN (see README). Filled by the stand-in work.
Console.WriteLine("IxraNex stand-ins");
