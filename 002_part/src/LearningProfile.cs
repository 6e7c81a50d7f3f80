/*
 * The learner profile kept in native-learning-profile.json (or read from the older
 * learning-profile.json). lastLesson is the legacy course index of language, -1 when none;
 * lastByLanguage holds the per-language checkpoint that takes priority over it.
 */
using System.Collections.Generic;

internal class LearningProfile
{
    public string language;
    public int lastLesson = -1;
    public Dictionary<string, LessonCheckpoint> lastByLanguage;
    public bool introduced;
    public string level;
}
