/*
 * Holds one piece of answer text with an optional citation number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalroVik.Preview.Services
{
    internal readonly record struct AskAnswerPiece(string Text, int? CitationNumber);
}
