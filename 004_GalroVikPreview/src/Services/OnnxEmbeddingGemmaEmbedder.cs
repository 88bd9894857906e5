using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace GalroVik.Preview.Services;

/// <summary>
/// Local semantic-search embedder: EmbeddingGemma as ONNX (model.onnx with its tokenizer.model) in
/// Models/embeddinggemma beside the app. Without those files there is no embedder and semantic search is off.
/// </summary>
internal sealed class OnnxEmbeddingGemmaEmbedder : ILibraryEmbedder
{
    private const int MaxTokens = 512;

    private readonly InferenceSession _session;
    private readonly Tokenizer _tokenizer;
    private readonly object _gate = new();

    private OnnxEmbeddingGemmaEmbedder(InferenceSession session, Tokenizer tokenizer)
    {
        _session = session;
        _tokenizer = tokenizer;
    }

    public static ILibraryEmbedder? TryCreate()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Models", "embeddinggemma");
        var model = Path.Combine(dir, "model.onnx");
        var tokenizerModel = Path.Combine(dir, "tokenizer.model");
        if (!File.Exists(model) || !File.Exists(tokenizerModel))
            return null;

        try
        {
            using var stream = File.OpenRead(tokenizerModel);
            var tokenizer = SentencePieceTokenizer.Create(stream, addBeginningOfSentence: true, addEndOfSentence: true);
            return new OnnxEmbeddingGemmaEmbedder(new InferenceSession(model), tokenizer);
        }
        catch
        {
            // A model the runtime cannot load leaves semantic search off, as a missing one does.
            return null;
        }
    }

    /// <summary>EmbeddingGemma's retrieval prompts for queries and documents.</summary>
    public float[] EmbedQuery(string text) => Embed("task: search result | query: " + text);

    public float[] EmbedDocument(string title, string text) =>
        Embed($"title: {(string.IsNullOrWhiteSpace(title) ? "none" : title)} | text: {text}");

    private float[] Embed(string input)
    {
        var ids = _tokenizer.EncodeToIds(input, MaxTokens, out _, out _);
        var inputIds = new DenseTensor<long>(ids.Select(id => (long)id).ToArray(), [1, ids.Count]);
        var mask = new DenseTensor<long>(Enumerable.Repeat(1L, ids.Count).ToArray(), [1, ids.Count]);
        lock (_gate)
        {
            using var results = _session.Run(
            [
                NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
                NamedOnnxValue.CreateFromTensor("attention_mask", mask),
            ]);
            return results.First(r => r.Name == "sentence_embedding").AsEnumerable<float>().ToArray();
        }
    }
}
