// Stands in for SQL Server: calls the function as SELECT dbo.NfePost(@url) would, and prints what comes back.
using System;

public class Program
{
    public static void Main(string[] args)
    {
        // Needs the URL as the first argument; without one, args[0] throws.
        Console.WriteLine(UserDefinedFunctions.NfePost(args[0]).Value);
    }
}
