using UnityEngine;

namespace daldarel.Service
{
    /// <summary>
    /// Keeps the latest error text for the game's error display.
    /// </summary>
    public class ErrorHandler : MonoBehaviour
    {
        public static ErrorHandler Inst = null;

        public string ErrorMsg = null;

        void Awake()
        {
            Inst = this;
        }

        public void SetErrorMsg(string msg)
        {
            ErrorMsg = msg;
        }
    }
}
