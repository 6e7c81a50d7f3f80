/*
 * Plain settable properties for one practice lesson and its unit, with no validation, so every
 * value is whatever a caller assigns.
 */
using System.Collections.Generic;


public class Lesson
{
    public string lessonType { get; set; }
    public int reviewOf { get; set; }
    public string objective { get; set; }
    /// <summary>
    /// A string-keyed map kept beside the single objective string; nothing here ties the two
    /// together.
    /// </summary>
    public Dictionary<string, string> objectives { get; set; }
    public string contentVersion { get; set; }
    public string source { get; set; }
    public string id { get; set; }
    public int number { get; set; }    // Lesson number
    public int unit { get; set; }      // Unit number
    public string unitTitle { get; set; } // Unit name
    public string title { get; set; }
    public string text { get; set; }   // The full practice text
    public int target { get; set; }    // Target WPM
    public int accuracy { get; set; }  // Target accuracy %
}
