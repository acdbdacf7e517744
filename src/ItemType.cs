/*
 * Gives short names to the ItemInfo course-info type codes, so code can test ItemInfo.type against
 * ItemType's int constants directly, while pridaZaNodeType repeats the first seven codes as enum
 * values that match ItemInfo.type once cast to int.
 */
namespace garteBex
{
    /// <summary>
    /// Short names for the ItemInfo.COURSE_INFO_TYPE_* values kept in ItemInfo.type.
    /// </summary>
    public static class ItemType
    {
        public const int root = ItemInfo.COURSE_INFO_TYPE_ROOT;
        public const int section = ItemInfo.COURSE_INFO_TYPE_SECTION;
        public const int course = ItemInfo.COURSE_INFO_TYPE_COURSE;
        public const int chapter = ItemInfo.COURSE_INFO_TYPE_CHAPTER;
        public const int lesson = ItemInfo.COURSE_INFO_TYPE_LESSON;
        public const int ebook = ItemInfo.COURSE_INFO_TYPE_EBOOK;
        public const int assignment = ItemInfo.COURSE_INFO_TYPE_ASSIGNMENT;
        public const int file = ItemInfo.COURSE_INFO_TYPE_FILE;
        /// <summary>
        /// The name link stands for the URL code.
        /// </summary>
        public const int link = ItemInfo.COURSE_INFO_TYPE_URL;
    }

    /// <summary>
    /// Deep-link node types, compared as int with ItemInfo.type.
    /// </summary>
    public enum pridaZaNodeType
    {
        pridaZaProject = ItemInfo.COURSE_INFO_TYPE_ROOT,
        pridaZaType = ItemInfo.COURSE_INFO_TYPE_SECTION,
        pridaZaBook = ItemInfo.COURSE_INFO_TYPE_COURSE,
        pridaZaChapter = ItemInfo.COURSE_INFO_TYPE_CHAPTER,
        pridaZaLesson = ItemInfo.COURSE_INFO_TYPE_LESSON,
        pridaZaRalsaviaLesson = ItemInfo.COURSE_INFO_TYPE_EBOOK,
        /// <summary>
        /// The enum has no member for the file or URL codes, so items of those two types match no
        /// pridaZaNodeType value.
        /// </summary>
        pridaZaAssignment = ItemInfo.COURSE_INFO_TYPE_ASSIGNMENT
    }
}
