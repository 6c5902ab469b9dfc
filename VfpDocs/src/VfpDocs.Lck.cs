/*
 * Plain holders for what is read from a file of routines and numbered concepts, with LckFile
 * gathering both lists, the skipped text, and counts of sections and items; every class has only
 * properties and constructors.
 */
namespace VfpDocs;

using System;
using System.Collections.Generic;

public class LckRoutine
{
    public string Name { get; set; }
    public int Item { get; set; }
    public string ItemTitle { get; set; }
    public string Version { get; set; }
    public string Prototype { get; set; }
    public List<string> Paragraphs { get; set; }
    public List<string> Names { get; set; }

    public LckRoutine()
    {
        // The lists start empty, so a reader can add to them without null checks.
        Paragraphs = new List<string>();
        Names = new List<string>();
    }
}

public class LckConcept
{
    public int Number { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public List<string> Names { get; set; }

    public LckConcept()
    {
        Names = new List<string>();
    }
}

public class LckFile
{
    public List<LckRoutine> Routines { get; set; }
    public List<LckConcept> Concepts { get; set; }
    /// <summary>
    /// Collects text that was skipped, separate from the routines and concepts.
    /// </summary>
    public List<string> Skipped { get; set; }
    public int Sections { get; set; }
    public int Items { get; set; }
    public string Date { get; set; }

    public LckFile()
    {
        Routines = new List<LckRoutine>();
        Concepts = new List<LckConcept>();
        Skipped = new List<string>();
    }
}
