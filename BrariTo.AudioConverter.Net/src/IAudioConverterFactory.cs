/*
 * Creates converters for a given party count, optionally with an initial buffering delay.
 */
namespace BrariTo.AudioConverter.Net
{
    public interface IAudioConverterFactory
    {
        IAudioConverter CreateAudioConverter(byte numberOfParties = 1);

        IAudioConverter CreateAudioConverter(byte numberOfParties, uint initialBufferingDelayMs);
    } 
}
