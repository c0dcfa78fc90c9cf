namespace Client.MonoBehaviours.ProgressBar.Utils
{
    /// <summary>
    /// Provides decrement behavior
    /// </summary>
    public interface IDecrementable
    {
        /// <summary>
        /// Appelled to decrement <see cref="MonoBehaviour"/> value
        /// </summary>
        /// <param name="dec">Particular value to decrement with</param>
        void DecrementValue(float dec);
    }
}
