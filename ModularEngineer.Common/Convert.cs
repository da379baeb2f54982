using Newtonsoft.Json;

namespace ModularEngineer.Common;

/// <summary>
/// Values follow declaration order, so inserting or reordering members shifts any stored numeric
/// value.
/// </summary>
public enum UnitType
{
    eMM,
    eCM,
    eDM,
    eM,
    eIN,
    eFT,
    eYD,
    eMI,
}

/// <summary>
/// Newtonsoft writes enums as numbers by default, so new members should be added only at the end.
/// </summary>
public enum ConvertType
{
    eRvt,
    eDgn,
    eGlzip,
    eOsgb,
    eFbx,
    eObj,
    eTif,
    eShp,
    eLas,
    ePly,
    e3ds,
    eMax,
    eNwc,
    eNwd,
    eIfc,
    eRvm,
    eCatpart,
    eCatproduct,
    eRfa,
    eSkp,
    eCel,
    e3dxml,
    eStp,
    eStep,
    eDwg,
    eDxf,
    eDae,
    eC3d,
    eMcd,
    eCatiaV6,
    eStl,
    eIges,
    eIgs,
    eGim,
    eDb1,
    e3dm,
    eOpt,

    // A .ply conversion that produced a root.json tileset (Transcoding.ConvertRoutineAsync)
    eOcean,
}

/// <summary>
/// Same rule here: the position of each member is its numeric value.
/// </summary>
public enum OutputType
{
    // 3DTile输出
    eOut3dtile,

    // obj输出
    eOutObj,

    // fbx二进制输出
    eOutFbxBinary,

    // fbx文本输出
    eOutFbxAscii,

    // fbx加密输出
    eOutFbxEncrypted,

    // fbx6二进制输出
    eOutFbx6Binary,

    // fbx6文本输出
    eOutFbx6Ascii,

    // fbx6加密输出
    eOutFbx6Encrypted,

    // dae输出
    eOutDae,

    // dxf输出
    eOutDxf,

    // gltf输出
    eOutGltf,

    // glb输出
    eOutGlb,

    // pnts输出
    eOutPnts,

    // c3d输出
    eOutC3d,

    // mcd输出
    eOutMcd,

    // glm（独立点云二进制文件）输出
    eOutGlm,

    // S3MB（ArcGIS 场景层包）输出
    eOutS3MB,

    // SLPK（ArcGIS 切片层包）输出
    eOutSLPK,

    // stl输出
    eOutStl,

    // opt
    eOutOpt,

    // The lightweight (normal mode) conversion whose output the viewer loads; it keeps the
    // schedule folder
    eGlzip,

    // Export that strips the conversion metadata from the tiles (Transcoding.ProcessObj)
    eOcean,

    // The format conversion FormatConvertDialog queues (DAT to 3DXML)
    DAT_TO_3DXML,
}
