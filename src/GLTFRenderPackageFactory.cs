/*
 * Supplies the render package type used here: each CreateRenderPackage call returns a new, empty
 * GLTFRenderPackage.
 */
using Autodesk.DesignScript.Interfaces;
using Dynamo.Visualization;

namespace DynamoPlayer
{
    public class GLTFRenderPackageFactory : IRenderPackageFactory
    {
        /// <summary>
        /// Default cap on tessellation divisions, applied in the constructor; callers can replace
        /// TessellationParameters afterwards.
        /// </summary>
        const int _maxTessellationDivisionsDefault = 16;

        public GLTFRenderPackageFactory()
        {
            TessellationParameters = new TessellationParameters() { MaxTessellationDivisions = _maxTessellationDivisionsDefault };
        }

        public TessellationParameters TessellationParameters { get; set; }

        // Create a new IRenderPackage instance
        public IRenderPackage CreateRenderPackage()
        {
            return new GLTFRenderPackage();
        }
    }
}
