/*
 * Turns an input mode, an optional catalog model and the current media selection into the media
 * operations that model can run, and takes the first allowed one as the default. Resolve replaces
 * null inputs with defaults, then passes the work to ResolveImage or ResolveVideo. Each of these
 * builds an ordered list from the most specific operation down to plain generation, so the order
 * of the Add calls decides the default. The default operation then sets the display label and
 * whether the request is sent as multipart or JSON. Any mode other than Image or Video gets a
 * disabled result with no operations.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public static class ImageRouterMediaOperationResolver
{
    public static MediaOperationResolution Resolve(
        GlobalAiInputMode mode,
        ModelCatalogOption? model,
        SelectedMediaContext? selectedMediaContext)
    {
        // A null selection is treated as an empty one, so the resolvers only need to read its
        // flags.
        var context = selectedMediaContext ?? SelectedMediaContext.Empty;
        // When there is no model, or it has no capability record, the fallback enables only
        // text-to-image or text-to-video. Selected images then never unlock an image-input
        // operation for that model.
        var capabilities = model?.Capabilities ?? CreateFallbackCapabilities(mode, model);

        return mode switch
        {
            GlobalAiInputMode.Image => ResolveImage(capabilities, context),
            GlobalAiInputMode.Video => ResolveVideo(capabilities, context),
            _ => CreateDisabled("텍스트 모드입니다.")
        };
    }

    private static MediaOperationResolution ResolveImage(
        ImageRouterModelCapabilities capabilities,
        SelectedMediaContext context)
    {
        // Order matters because allowed[0] becomes the default: InpaintImage comes before
        // ImageToImage, which comes before TextToImage.
        var allowed = new List<MediaOperationKind>();
        string? note = null;

        if (context.HasImages && capabilities.SupportsImageToImage)
        {
            if (context.HasMask && capabilities.SupportsMaskEdit)
            {
                allowed.Add(MediaOperationKind.InpaintImage);
            }

            allowed.Add(MediaOperationKind.ImageToImage);

            // Example: three selected images on a model without multi-image support still get
            // ImageToImage, and the note says all selected images are passed together.
            if (context.SelectedImageCount > 1 && !capabilities.SupportsMultipleInputImages)
            {
                note = "선택 이미지를 함께 전달합니다. 모델별 해석 방식은 다를 수 있습니다.";
            }
        }

        if (capabilities.SupportsTextToImage)
        {
            allowed.Add(MediaOperationKind.TextToImage);
        }

        // The list is empty when the model supports neither text-to-image nor image-to-image with
        // a selection. The model's own DisabledReason is used before the generic message.
        if (allowed.Count == 0)
        {
            return CreateDisabled(capabilities.DisabledReason ?? "이 모델은 현재 이미지 생성을 지원하지 않습니다.");
        }

        // This only applies when images are selected but the model cannot take them. The default
        // then becomes TextToImage, and the note tells the user a new image will be made instead.
        if (context.HasImages && !capabilities.SupportsImageToImage && capabilities.SupportsTextToImage)
        {
            note = "선택 이미지를 받지 않는 모델이라 새 이미지 생성으로 전환합니다.";
        }

        // allowed has at least one entry here, because the empty case returned above.
        var primary = allowed[0];
        return new MediaOperationResolution
        {
            DefaultOperation = primary,
            AllowedOperations = allowed,
            DisplayLabel = GetDisplayLabel(primary),
            Note = note,
            EndpointKind = GetEndpointKind(primary)
        };
    }

    private static MediaOperationResolution ResolveVideo(
        ImageRouterModelCapabilities capabilities,
        SelectedMediaContext context)
    {
        var allowed = new List<MediaOperationKind>();
        string? note = null;
        // int.MaxValue means no input limit, and it stays that way when only TextToVideo is
        // allowed.
        var maxInput = int.MaxValue;

        // The multi-image branch is checked first, so a single-image selection only reaches the
        // else-if. Example: three images with transition support give MultiImageToVideo, a limit
        // of 2 and a note that only the first two are used. Without transition support they give
        // ImageToVideo with a limit of 1.
        if (context.HasMultipleImages && capabilities.SupportsImageToVideo)
        {
            if (capabilities.SupportsTwoImageTransition)
            {
                allowed.Add(MediaOperationKind.MultiImageToVideo);
                maxInput = 2;
                if (context.SelectedImageCount > 2)
                {
                    note = "두 이미지 전환 비디오로 처리하며 앞의 2장만 사용합니다.";
                }
            }
            else
            {
                allowed.Add(MediaOperationKind.ImageToVideo);
                maxInput = 1;
                note = "이 모델은 다중 이미지 전환을 보장하지 않아 첫 번째 이미지만 사용합니다.";
            }
        }
        else if (context.HasSingleImage && capabilities.SupportsImageToVideo)
        {
            allowed.Add(MediaOperationKind.ImageToVideo);
            maxInput = 1;
        }

        if (capabilities.SupportsTextToVideo)
        {
            allowed.Add(MediaOperationKind.TextToVideo);
        }

        if (allowed.Count == 0)
        {
            return CreateDisabled(capabilities.DisabledReason ?? "이 모델은 현재 비디오 생성을 지원하지 않습니다.");
        }

        // Same switch as for images: the selection is ignored and the default becomes TextToVideo,
        // with a note explaining this.
        if (context.HasImages && !capabilities.SupportsImageToVideo && capabilities.SupportsTextToVideo)
        {
            note = "선택 이미지를 받지 않는 모델이라 새 비디오 생성으로 전환합니다.";
        }

        var primary = allowed[0];
        return new MediaOperationResolution
        {
            DefaultOperation = primary,
            AllowedOperations = allowed,
            DisplayLabel = GetDisplayLabel(primary),
            Note = note,
            EndpointKind = GetEndpointKind(primary),
            MaxInputImages = maxInput
        };
    }

    /// <summary>
    /// A disabled result has DefaultOperation None and an empty list, so callers can detect it from
    /// either one; the reason explains why.
    /// </summary>
    private static MediaOperationResolution CreateDisabled(string reason)
        => new()
        {
            DefaultOperation = MediaOperationKind.None,
            AllowedOperations = Array.Empty<MediaOperationKind>(),
            DisplayLabel = string.Empty,
            DisabledReason = reason
        };

    /// <summary>
    /// Builds capabilities from the catalog's size and duration lists when the model has no
    /// capability record. Only the text-only operation for the mode is enabled. Size or duration
    /// selection is switched on only when the matching list is non-empty, and the image branch
    /// never enables duration selection.
    /// </summary>
    private static ImageRouterModelCapabilities CreateFallbackCapabilities(
        GlobalAiInputMode mode,
        ModelCatalogOption? model)
    {
        var sizes = model?.SupportedSizes ?? Array.Empty<string>();
        var seconds = model?.SupportedSeconds ?? Array.Empty<string>();

        return mode switch
        {
            GlobalAiInputMode.Image => new ImageRouterModelCapabilities
            {
                ModelId = model?.Id ?? string.Empty,
                SupportsTextToImage = true,
                SupportsSizeSelection = sizes.Count > 0,
                SupportedSizes = sizes,
                SupportedSeconds = seconds
            },
            GlobalAiInputMode.Video => new ImageRouterModelCapabilities
            {
                ModelId = model?.Id ?? string.Empty,
                SupportsTextToVideo = true,
                SupportsSizeSelection = sizes.Count > 0,
                SupportsDurationSelection = seconds.Count > 0,
                SupportedSizes = sizes,
                SupportedSeconds = seconds
            },
            _ => new ImageRouterModelCapabilities
            {
                ModelId = model?.Id ?? string.Empty,
                SupportedSizes = sizes,
                SupportedSeconds = seconds
            }
        };
    }

    /// <summary>
    /// Operations that send source images go to the multipart endpoint. Text-only operations and
    /// None use JSON.
    /// </summary>
    private static MediaEndpointKind GetEndpointKind(MediaOperationKind operation)
        => operation switch
        {
            MediaOperationKind.ImageToImage => MediaEndpointKind.UnifiedMultipart,
            MediaOperationKind.InpaintImage => MediaEndpointKind.UnifiedMultipart,
            MediaOperationKind.ImageToVideo => MediaEndpointKind.UnifiedMultipart,
            MediaOperationKind.MultiImageToVideo => MediaEndpointKind.UnifiedMultipart,
            _ => MediaEndpointKind.Json
        };

    /// <summary>
    /// Gives the label for the default operation; None maps to an empty string, the same as
    /// CreateDisabled.
    /// </summary>
    private static string GetDisplayLabel(MediaOperationKind operation)
        => operation switch
        {
            MediaOperationKind.TextToImage => "새 이미지 생성",
            MediaOperationKind.ImageToImage => "선택 이미지 편집",
            MediaOperationKind.InpaintImage => "마스크 편집",
            MediaOperationKind.TextToVideo => "새 비디오 생성",
            MediaOperationKind.ImageToVideo => "선택 이미지 애니메이트",
            MediaOperationKind.MultiImageToVideo => "두 이미지 전환 비디오",
            _ => string.Empty
        };
}
