namespace Client.MonoBehaviours.ProgressBar.Utils
{
    /// <summary>
    /// Provides increment behavior
    /// </summary>
    public interface IIncrementable
    {
        /// <summary>
        /// Appelled to increment <see cref="MonoBehaviour"/> value
        /// </summary>
        /// <param name="inc">Particular value to increment with</param>
        void IncrementValue(float inc);
    }
}
