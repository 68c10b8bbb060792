using System.Threading;
using System.Threading.Tasks;
using ValraVan.AI.Audio;

namespace ValraVan.AI.Audio
{
    /// <summary>
    /// Speech-to-Text transcription provider interface
    /// Enables AI agents to understand user voice commands and convert speech to text
    /// </summary>
    public interface IAudioTranscriber
    {
        /// <summary>
        /// Transcribe audio data
        /// </summary>
        Task<TranscriptionResult> TranscribeAsync(
            byte[] audioData,
            TranscriptionOptions? options = null,
            CancellationToken ct = default);

        /// <summary>
        /// Transcribe audio file from URL
        /// </summary>
        Task<TranscriptionResult> TranscribeAsync(
            string audioUrl,
            TranscriptionOptions? options = null,
            CancellationToken ct = default);

        /// <summary>
        /// Get current transcription model name
        /// </summary>
        string GetModelName();
    }
}
