using System;
using Lanrevo.Image.Webp;

// Turns the PNG named first on the command line into the WebP file named second.
class Program
{
    static void Main(string[] args)
    {
        Images.Initialization();
        Console.WriteLine(Images.PngToWebP(args[0], args[1]));
    }
}
