/*
 * Static helpers: a coroutine runner that flattens nested enumerators and hands any thrown
 * exception to a callback, a URL suffixer that appends the current Unix time in seconds, and two
 * decoders that pass data to RC4.Decrypt with keys built once from integer tables and cached in
 * static fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


public static class CheckResUtil
{
    public static void StartThrowableCoroutine
    (
        MonoBehaviour host,
        IEnumerator routine,
        Action<Exception> exceptionHandler
    )
    {
        // Exceptions from the routine reach exceptionHandler instead of Unity's coroutine runner;
        // the host must stay active for the routine to keep running.
        host.StartCoroutine(Throwable(routine, exceptionHandler));
    }

    public static IEnumerator Throwable
    (
        IEnumerator routine,
        Action<Exception> exceptionHandler
    )
    {
        // Nested IEnumerator values are pushed and driven here instead of being yielded to Unity,
        // so an exception anywhere down the chain is still caught by the one try block below.
        Stack<IEnumerator> routineStack = new Stack<IEnumerator>();
        routineStack.Push(routine);
        while (routineStack.Count > 0)
        {
            IEnumerator item = routineStack.Peek();
            object current;
            // C# forbids yield return inside a try that has a catch clause, so only the step and
            // the read of Current are guarded, and the yield happens after the block.
            try
            {
                if (!item.MoveNext())
                {
                    // A finished routine is popped and its parent resumes on the next loop pass,
                    // without waiting a frame.
                    routineStack.Pop();
                    continue;
                }

                current = item.Current;
            }
            catch (Exception ex)
            {
                exceptionHandler(ex);
                // After a failure the whole stack is abandoned; no outer routine is resumed.
                yield break;
            }

            if (current is IEnumerator nestedRoutine)
            {
                routineStack.Push(nestedRoutine);
            }
            else
            {
                // Non-enumerator values, such as null or a yield instruction, pass through to
                // Unity unchanged.
                yield return current;
            }
        }
    }

    public static string AppendRandomUrlSuffix(string url)
    {
        // Seconds since the Unix epoch in UTC; e.g. url "a/b.json" at second 100 becomes
        // "a/b.json?timestamp=100".
        int stamp = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

        return $"{url}?timestamp={stamp.ToString()}";
    }

    #region
    static int[] keyArr = new int[] {80,76,65,67,69,72,79,76,68,69,82,95,75,69,89};

    static string cryptKey = null;
    static string CryptKey
    {
        get
        {
            // Built lazily on first use, one character per int, then reused on every later call.
            if (string.IsNullOrEmpty(cryptKey))
            {
                StringBuilder sbKey = new StringBuilder(keyArr.Length);

                for (int i = 0; i < keyArr.Length; i++)
                {
                    sbKey.Append(Char.ConvertFromUtf32(keyArr[i]));
                }

                cryptKey = sbKey.ToString();
            }
            return cryptKey;
        }
    }

    public static byte[] DecodeBytes( byte[] data)
    {
        // The key string is turned into ASCII bytes and passed with data to RC4.Decrypt.
        return RC4.Decrypt(System.Text.Encoding.ASCII.GetBytes(CryptKey), data);
    }
    #endregion

    #region
    static int[] md5KeyArr = { 80, 76, 65, 67, 69, 72, 79, 76, 68, 69, 82, 95, 77, 68, 53, 95, 75, 69, 89 };

    static string md5CryptKey = null;
    static string Md5CryptKey
    {
        get
        {
            // Same lazy pattern as CryptKey but from md5KeyArr and cached in its own field, so the
            // two decoders use different keys.
            if (string.IsNullOrEmpty(md5CryptKey))
            {
                StringBuilder sbKey = new StringBuilder(md5KeyArr.Length);

                for (int i = 0; i < md5KeyArr.Length; i++)
                {
                    sbKey.Append(Char.ConvertFromUtf32(md5KeyArr[i]));
                }

                md5CryptKey = sbKey.ToString();
            }
            return md5CryptKey;
        }
    }

    public static byte[] DecodeMd5Bytes(byte[] data)
    {
        return RC4.Decrypt(System.Text.Encoding.ASCII.GetBytes(Md5CryptKey), data);
    }
    #endregion
}
