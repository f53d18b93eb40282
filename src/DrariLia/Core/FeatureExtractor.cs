using System;
using DrariLia.Models;
using SolidWorks.Interop.sldworks;

namespace DrariLia.Core
{
    /// <summary>
    /// Reads the model the drawing is made from into ModelData: features, box,
    /// faces and edges, material, mass, properties and its hash.
    /// </summary>
    public class FeatureExtractor
    {
        private readonly ISldWorks _swApp;

        public FeatureExtractor(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        public ModelData ExtractQuick(IModelDoc2 model)
        {
            throw new NotImplementedException("[drawing] FeatureExtractor.ExtractQuick");
        }

        public void ExtractBRepEnrichment(IModelDoc2 model, ModelData data)
        {
            throw new NotImplementedException("[drawing] FeatureExtractor.ExtractBRepEnrichment");
        }
    }
}
