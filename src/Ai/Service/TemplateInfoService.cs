/*
 * Builds a TemplateInfo from one full image: the template model detects objects, and
 * TemplateInfoProcessor turns those detections into the result. WarmupModel warms up only the
 * template model.
 */
using ObveTor.Core.Ai.Models;
using ObveTor.Core.Ai.ModelProcess;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.Core.Ai.Service;

public class TemplateInfoService
{
    private readonly TemplateInfoModel _templateInfoModel;
    private readonly TemplateInfoProcessor _templateInfoProcessor;

    public TemplateInfoService(
        TemplateInfoProcessor templateInfoProcessor,
        TemplateInfoModel templateInfoModel
    )
    {
        _templateInfoProcessor = templateInfoProcessor;
        _templateInfoModel = templateInfoModel;
    }

    public TemplateInfo GetTemplateInfo(
        byte[] imageBytes,
        PixelType pixelType,
        int width,
        int height
    )
    {
        // Runs on the whole image, with the flag set to true and an roi of 0.
        var detectResult = _templateInfoModel.Detect(
            imageBytes,
            pixelType,
            width,
            height,
            true,
            0
        );
        return _templateInfoProcessor.GetTemplateInfo(detectResult);
    }

    public void WarmupModel()
    {
        _templateInfoModel.WarmupModel();
    }
}
