/*
 * Shows a single error window built from a prefab and appends each reported error to Errors.txt in
 * the application's persistent data folder. ShowError reuses an open window, labels its button by
 * whether a game is running, and fills in the caption and message. The button closes the window
 * and, during a game, returns to the main menu.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Client.UI
{
    public class ErrorWindow : MonoBehaviour
    {
        /// <summary>
        /// True while a window exists; OnDestroy clears instance, so the next ShowError builds a
        /// new window.
        /// </summary>
        public static bool Enabled { get { return instance != null; } }

        private static ErrorWindow instance;

        public Text windowCaptionText;
        public Text windowBodyText;

        public Button mainMenuButton;
        public Text buttonText;

        void Awake()
        {
            mainMenuButton.onClick.AddListener(() =>
            {
                // Destroy takes effect at the end of the frame, so the rest of this handler still
                // runs.
                Destroy(gameObject);

                if(Main.CurrentState == Main.State.Game)
                {
                    Main.LoadMainMenu();
                }
            });
        }
        private void OnDestroy()
        {
            instance = null;
        }

        internal static void ShowError(string caption, string message)
        {
            if(instance == null)
            {
                instance = Instantiate(Resources.Load<ErrorWindow>("Prefabs/UI/ErrorCanvas"));
            }

            if(Main.CurrentState == Main.State.Game)
            {
                instance.buttonText.text = "Main Menu";
            }else
            {
                instance.buttonText.text = "Close";
            }
            instance.windowCaptionText.text = caption;
            instance.windowBodyText.text = message;

            // Any failure while building or writing the entry, including a null caption or
            // message, is caught and only shown by appending (NOT SAVED) to the caption.
            try
            {
                // Entry layout: a blank line, this header with local and UTC time, then the
                // caption and message separated by blank lines, and a dash line as long as the
                // header.
                string date = "--------------------EXCEPTION " + DateTime.Now + "  UTC: " + DateTime.UtcNow + "--------------------";

                // Only a starting size; the header is counted twice to cover the closing dash
                // line.
                var builder = new StringBuilder(date.Length * 2 + caption.Length + message.Length + 20);

                builder.Append("\r\n");
                builder.Append(date);
                builder.Append("\r\n");
                builder.Append("\r\n");
                builder.Append(caption);
                builder.Append("\r\n");
                builder.Append("\r\n");
                builder.Append(message);
                builder.Append("\r\n");
                for(int i=0; i<date.Length; i++)
                    builder.Append('-');
                builder.Append("\r\n");

                File.AppendAllText(Application.persistentDataPath + "/Errors.txt", builder.ToString());
            }catch
            {
                instance.windowCaptionText.text += " (NOT SAVED)";
            }
        }
    }
}
