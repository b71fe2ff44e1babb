// Example: does the desktop program's part. It builds the PAR table and, from a BED file, the
// clinical-region table, opens a .cychp results file and prints what each reader gives.
// Usage: ReadResults FILE.cychp [--chromosome N] [--bed REGIONS.bed] [PARAMETER ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zensaro.CytoIVD.Annotation;
using Zensaro.CytoIVD.BED;
using Zensaro.CytoIVD.ResultsFile;

// With no arguments the usage goes to standard error and the exit code is 2. Exit code 1 means
// Open failed, and 0 means a full run.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: ReadResults FILE.cychp [--chromosome N] [--bed REGIONS.bed] [PARAMETER ...]");
    return 2;
}
byte? chromosome = null;
string bedFile = null;
var parameterNames = new List<string>();
// The loop starts at 1 because args[0] is the results file. An option given as the last argument
// has no value after it, so it falls through and is kept as a parameter name, like any other
// argument that is not an option.
for (int i = 1; i < args.Length; i++)
{
    if (args[i] == "--chromosome" && i + 1 < args.Length)
    {
        chromosome = ChromosomeNumber(args[++i]);
    }
    else if (args[i] == "--bed" && i + 1 < args.Length)
    {
        bedFile = args[++i];
    }
    else
    {
        parameterNames.Add(args[i]);
    }
}

// The PAR table uses the same keys as the reader's dictionaries: the two X regions go under 24,
// the two Y regions under 25, and every other key stays an empty list.
var pars = Table<Par>();
pars[24].Add(new Par { chr = "chrX", start = 60001, stop = 2699520 });
pars[24].Add(new Par { chr = "chrX", start = 154931044, stop = 155260560 });
pars[25].Add(new Par { chr = "chrY", start = 10001, stop = 2649520 });
pars[25].Add(new Par { chr = "chrY", start = 59034050, stop = 59363566 });
Dictionary<byte, List<BedRegion>> regions = null;
if (bedFile != null)
{
    regions = Table<BedRegion>();
    foreach (string line in File.ReadLines(bedFile))
    {
        // Runs of tabs and spaces count as one separator. Lines with fewer than three fields,
        // comment lines starting with # and track lines are skipped. Start and End are stored as
        // the file gives them. A chromosome name whose number is not a key of Table, such as
        // chr23, stops the program with an exception at the Add.
        string[] fields = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length >= 3 && !line.StartsWith("#") && !line.StartsWith("track"))
        {
            var region = new BedRegion { Chromosome = ChromosomeNumber(fields[0]), Start = uint.Parse(fields[1]), End = uint.Parse(fields[2]) };
            regions[region.Chromosome].Add(region);
        }
    }
}

// Without --bed, regions stays null and is passed to the processor as null.
var processor = new ResultsFileProcessor(args[0], pars, regions);
// Open's message carries the exception's stack trace after its first line: print the first line.
processor.Error += (sender, e) => Console.WriteLine("Error: " + e.Message.Split('\n')[0]);
processor.ReadCopynumberSetsCompleted += (sender, e) => Console.WriteLine("Copy-number rows read: " + e.Message);
processor.ReadAllelePeaksSetsCompleted += (sender, e) => Console.WriteLine("Allele peaks read: " + e.Message);
processor.ReadSegmentsCompleted += (sender, e) => Console.WriteLine("Segments read: " + e.Message);
// When Open fails, the Error handler has already printed the reason.
if (!processor.Open())
{
    return 1;
}
// Gender holds the codes GetGender sets: 0 for male, 1 for female, 255 for any other call.
Console.WriteLine("Gender: " + processor.Gender + (processor.Gender == 0 ? " (male)" : processor.Gender == 1 ? " (female)" : " (unknown)"));

Dictionary<byte, List<CopyNumberSet>> copyNumbers;
Dictionary<byte, List<AllelePeaksSet>> allelePeaks;
Dictionary<byte, List<CNSegment>> cnSegments;
Dictionary<byte, List<LOHSegment>> lohSegments;
// With --chromosome, each dictionary holds only that key, so the loop below prints that chromosome
// even when it is empty. Without it, all keys are read, and chromosomes with nothing in any of the
// four tables are skipped.
if (chromosome is byte only)
{
    copyNumbers = new Dictionary<byte, List<CopyNumberSet>> { [only] = processor.ReadCopyNumberSets(only) };
    allelePeaks = new Dictionary<byte, List<AllelePeaksSet>> { [only] = processor.ReadAllelePeaksSets(only) };
    cnSegments = new Dictionary<byte, List<CNSegment>> { [only] = processor.ReadCNSegments(only) };
    lohSegments = new Dictionary<byte, List<LOHSegment>> { [only] = processor.ReadLOHSegments(only) };
}
else
{
    copyNumbers = processor.ReadAllCopyNumberSets();
    allelePeaks = processor.ReadAllAllelePeaksSets();
    cnSegments = processor.ReadAllCNSegments();
    lohSegments = processor.ReadAllLOHSegments();
}

foreach (byte key in copyNumbers.Keys)
{
    // Indexing the other three dictionaries by copyNumbers' keys relies on all four having the
    // same keys.
    if (chromosome == null && copyNumbers[key].Count + allelePeaks[key].Count + cnSegments[key].Count + lohSegments[key].Count == 0)
    {
        continue;
    }
    Console.WriteLine($"{ChromosomeName(key)}: {copyNumbers[key].Count} copy-number rows, {allelePeaks[key].Count} allele-peak points");
    foreach (CNSegment segment in cnSegments[key])
    {
        // A null list of overlapped regions is printed as an empty one.
        string overlapped = string.Join(", ", (segment.OverlappedClinicalRegions ?? new List<BedRegion>())
            .Select(region => $"{ChromosomeName(region.Chromosome)}:{region.Start}-{region.End}"));
        Console.WriteLine($"  CN  {segment.StartPosition}-{segment.StopPosition} state {segment.State} {segment.Type}" +
            $" PAR {segment.IsTherePar} overlap {segment.IsThereOverlap} {overlapped}");
    }
    foreach (LOHSegment segment in lohSegments[key])
    {
        Console.WriteLine($"  LOH {segment.StartPosition}-{segment.StopPosition} LOH {segment.LOH}");
    }
}
foreach (string name in parameterNames)
{
    Console.WriteLine($"{name} = {processor.FindParameterFromCychp(name)}");
}
// Close comes after the last read; the tests show that every reader returns null once the file is
// closed.
processor.Close();
return 0;

// Keys 1 to 22, 24 (X) and 25 (Y), as the library's own dictionaries.
static Dictionary<byte, List<T>> Table<T>()
{
    var table = new Dictionary<byte, List<T>>();
    // This gives 24 keys: 23 is not one of them.
    foreach (byte key in Enumerable.Range(1, 22).Concat(new[] { 24, 25 }))
    {
        table.Add(key, new List<T>());
    }
    return table;
}

// "chr7", "7", "chrX" or "X" as the library's chromosome number.
static byte ChromosomeNumber(string name)
{
    // The chr prefix is matched without regard to case, and ToUpper does the same for X and Y. For
    // example, "chrX" becomes "X" and then 24, and "chr7" becomes "7" and then 7. Any other text
    // goes to byte.Parse, which throws on text that is not a number and on values above 255.
    name = name.StartsWith("chr", StringComparison.OrdinalIgnoreCase) ? name.Substring(3) : name;
    return name.ToUpper() == "X" ? (byte)24 : name.ToUpper() == "Y" ? (byte)25 : byte.Parse(name);
}

static string ChromosomeName(byte number)
{
    // This is the inverse of ChromosomeNumber for 24 and 25. Any other number is written as chr
    // followed by its digits, so 23 gives "chr23".
    return number == 24 ? "chrX" : number == 25 ? "chrY" : "chr" + number;
}
