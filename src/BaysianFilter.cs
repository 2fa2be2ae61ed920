using System;
using System.Data;
using System.Text.RegularExpressions;

namespace SpamBasher
{
    /// <summary>
    /// Naive Bayes spam filter over the words of a text, from the spam and non-spam counts of each word in the data file.
    /// </summary>
    public class BaysianFilter
    {
        private const double spamThreshold = 0.9;
        private string text;

        public BaysianFilter(string _text)
        {
            this.text = _text;
        }

        public double spamRating()
        {
            double spam = 1.0, clean = 1.0, wordSpam;
            DataTable words = DataFile.load().Tables["Words"];
            foreach (string word in Regex.Split(text.ToLower(), @"\W+"))
            {
                foreach (DataRow row in words.Rows)
                {
                    if ((string)row["word"] == word)
                    {
                        // Counts + 1, so that no single word decides alone.
                        wordSpam = ((int)row["spamCount"] + 1.0) / ((int)row["spamCount"] + (int)row["cleanCount"] + 2.0);
                        spam *= wordSpam;
                        clean *= 1.0 - wordSpam;
                    }
                }
            }
            return spam / (spam + clean);
        }

        public bool isSpam()
        {
            return spamRating() > spamThreshold;
        }
    }
}
