/*
 * Error deliberately throws an exception; notify marshals a JSON string onto the dispatcher thread
 * of Browser.m_Browser and passes it to ScriptNotify.
 */
using System;
using System.Linq;
using System.Windows;

namespace garteBex.Lesson
{
    public class AsyncBoundObject
    {
        public void Error()
        {
            throw new Exception("This is an exception coming from C#");
        }

        public void notify(string json)
        {
            Browser.m_Browser.Dispatcher.Invoke(() => {
                Browser.m_Browser.ScriptNotify(json);
            });
        }

    }
}
