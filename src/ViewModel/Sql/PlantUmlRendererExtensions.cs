using System.Threading;
using System.Threading.Tasks;
using PlantUml.Net;

namespace quateRo.ViewModel.Sql
{
    public static class PlantUmlRendererExtensions
    {
        /// <summary>
        /// Renders as RenderAsync does, but stops waiting with OperationCanceledException once the
        /// token is cancelled.
        /// </summary>
        public static async Task<byte[]> RenderAsync(this IPlantUmlRenderer renderer, string code, OutputFormat outputFormat, CancellationToken token)
        {
            var render = renderer.RenderAsync(code, outputFormat);
            var cancelled = Task.Delay(Timeout.Infinite, token);
            if (await Task.WhenAny(render, cancelled) == cancelled)
                token.ThrowIfCancellationRequested();
            return await render;
        }
    }
}
