/*
 * Holds one shared EmbeddingService instance, assigned elsewhere before use.
 */
namespace Recall {
    public static class EmbeddingHolder { public static EmbeddingService Instance = null!; }
}
