using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBMENIA.Core.Domain.ValueObjects;

namespace OBMENIA.Api.Tts
{
    /// <summary>
    /// One TTS-движок: список голосов + синтез текста в аудиофайл.
    /// </summary>
    internal interface ITtsProvider
    {
        /// <summary>Имя провайдера.</summary>
        string Name { get; }

        /// <summary>False — провайдер не функционален.</summary>
        bool IsAvailable { get; }

        /// <summary>Расширение аудиофайла этого движка.</summary>
        string AudioFileExtension { get; }

        /// <summary>Поддерживаемый диапазон скорости.</summary>
        (float Min, float Max) SupportedRateRange { get; }

        /// <summary>Доступные голоса.</summary>
        Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Синтезирует текст запроса в аудиофайл.
        /// </summary>
        Task<double> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken cancellationToken);
    }
}
