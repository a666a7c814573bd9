using System.Collections.Generic;

namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Progress of a task that handles a list of entities (such as CVDs) one after the other:
    /// the text names the current entity in place of "{0}", and the value of the current entity's
    /// work is scaled into its share of the whole list, so the second of four entities at 50
    /// shows 37.
    /// </summary>
    public class MultipleEntitiesTaskProgress<T> : ITaskProgressFormater
    {
        private readonly IList<T> entities;
        private int currentIndex;

        public MultipleEntitiesTaskProgress(IList<T> entities, int currentIndex)
        {
            this.entities = entities;
            this.currentIndex = currentIndex;
        }

        public void MoveNext()
        {
            currentIndex++;
        }

        public string FormatProgressString(string progressString)
        {
            if (progressString == null || currentIndex < 0 || currentIndex >= entities.Count)
            {
                return progressString;
            }
            return string.Format(progressString, entities[currentIndex]);
        }

        public int FormatProgressCounter(int progressCounter)
        {
            if (entities.Count == 0 || progressCounter < 0)
            {
                return progressCounter;
            }
            int index = System.Math.Min(System.Math.Max(currentIndex, 0), entities.Count - 1);
            return (index * 100 + progressCounter) / entities.Count;
        }

        public int FormatProgressCounter(int startProgressCounter, int endProgressCounter)
        {
            return FormatProgressCounter(startProgressCounter);
        }
    }
}
