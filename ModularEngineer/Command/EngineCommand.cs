using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;

namespace ModularEngineer.Command;

public class EngineCommand
{
    #region 模型
    /// <summary>
    /// 加载模型文件
    /// </summary>
    /// <param name="modelTag">模型标识</param>
    /// <param name="modelPath">模型路径</param>
    /// <param name="viewpointData">spc点数据</param>
    /// <param name="flyTo">是否聚焦</param>
    /// <param name="isAdd">是否使用新窗口打开</param>
    /// <returns></returns>
    public static string AddModel(string modelTag,string modelPath, string viewpointData = "", bool flyTo = true, bool isAdd=false)
    {
        string js = string.Empty;
        if (isAdd)
        {
            js = $@"window.api.Model.add({{" +
                 $@"tag: ""{JsString(modelTag)}""," +
                 $@"url: ""{JsString(modelPath)}""," +
                 $@"flyTo: {flyTo.ToString().ToLower()}," +
                 $@"callback: (res) => {{" +
                 $@"    console.log(res, '模型加载完成回调!');" +
                 $@"    window.callbackHandler.loadModelCallBack('{JsString(modelTag)}','{JsString(viewpointData)}')}}}});";

        }
        else
        {
            js = $@"window.api.Model.merge({{" +
                 $@"tag: ""{JsString(modelTag)}""," +
                 $@"url: ""{JsString(modelPath)}""," +
                 $@"flyTo: {flyTo.ToString().ToLower()}," +
                 $@"callback: (res) => {{" +
                 $@"    console.log(res, '模型加载完成回调!');" +
                 $@"    window.callbackHandler.loadModelCallBack('{JsString(modelTag)}','{JsString(viewpointData)}')}}}});";

        }

        return js;
    }
    
    /// <summary>
    ///  加载场景功能模型文件
    /// </summary>
    /// <param name="sceneId">场景id</param>
    /// <param name="modelTag">模型标识</param>
    /// <param name="modelPath">模型路径</param>
    public static string AddSceneModel(string sceneId,string modelTag, string modelPath)
    {

        string js = $@"window.api.Model.merge({{" +
             $@"tag: ""{JsString(modelTag)}""," +
             $@"url: ""{JsString(modelPath)}""," +
             $@"callback: (res) => {{" +
             $@"    console.log(res, '模型加载完成回调!');" +
             $@"    window.callbackHandler.loadSceneModelCallBack('{JsString(sceneId)}','{JsString(modelTag)}')}}}});";

        return js;
    }

    /// <summary>
    /// 设置模型可见
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="visible"></param>
    /// <returns></returns>
    public static string SetModelVisible(string modelTag, bool visible)
    {
        return $@"window.api.Model.setVisible({{ tag: '{JsString(modelTag)}', visible: {visible.ToString().ToLower()} }});";
    }
    
    /// <summary>
    /// tileset透明度设置
    /// </summary>
    /// <param name="modelTag">模型tag</param>
    /// <param name="alpha"></param>
    /// <returns></returns>
    public static string SetModelAlpha(string modelTag, double alpha)
    {
        return $@"window.api.Model.setAlpha({{ tag: '{JsString(modelTag)}', alpha: {alpha.ToString(CultureInfo.InvariantCulture)} }});";
    }
    
    /// <summary>
    /// 定位模型
    /// </summary>
    public static string LocationModel(string modelTag)
    {
        return $@"window.api.Model.location({{ tag: ""{JsString(modelTag)}"" }});";
    }
    
    /// <summary>
    /// 删除模型
    /// </summary>
    public static string RemoveModel(string modelTag)
    {
        return $@"window.api.Model.remove({{ tag: ""{JsString(modelTag)}"" }});";
    }
    
    /// <summary>
    /// 获取所有已加载模型
    /// </summary>
    /// <returns></returns>
    public static string GetLoadedList()
    {
        return @"(async () => {
                try {
                    const result = await new Promise((resolve) => {
                        api.Model.getLoadedList({
                            callback: (loadedList) => {
                                resolve(loadedList);
                            }
                        });
                    });
                    return JSON.stringify(result);
                } catch (error) {
                    return JSON.stringify({ error: error.message });
                }
            })();";
    }
    
    /// <summary>
    ///  获取模型包围盒并回调
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="isShow">是否显示包围框</param>
    /// <returns></returns>
    public static string GetBounds(string modelTag, bool isShow = false,string businessType="")
    {
        return $@"window.api.Model.getBounds({{ tag: '{JsString(modelTag)}', isShow: {isShow.ToString().ToLower()} }}).then((modelBoundBox) => {{window.callbackHandler.modelClipGetBoundsCallBack('{JsString(businessType)}','{JsString(modelTag)}',JSON.stringify(modelBoundBox)); }});";
    }
    
    /// <summary>
    /// 获取模型包围盒
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="isShow">是否显示范围框</param>
    /// <returns></returns>
    public static string GetBoundsAsync(string modelTag, bool isShow = false)
    {
        return @$"(async () => {{     try {{       const result = await api.Model.getBounds({{ tag: '{JsString(modelTag)}', isShow: {isShow.ToString().ToLower()} }});       console.log(result);       return JSON.stringify(result);   }} catch (error) {{        return JSON.stringify({{ error: error.message }});    }}}})();";
    }

    /// <summary>
    ///  模型单体化上色
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="color"></param>
    /// <returns></returns>
    public static string SetModelColor(string modelTag,string color= "rgb(255, 255, 255)")
    {

        return @$"window.api.Model.setColor({{ tag: '{JsString(modelTag)}', color: '{JsString(color)}' }});";
    }

    /// <summary>
    /// 模型平移
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="position">模型移动的坐标</param>
    /// <returns></returns>
    public static string MoveToPosition(string modelTag,string position)
    {
        return $@"api.Model.moveToPosition({{  tag: '{JsString(modelTag)}',  position: [{position}],}});";
    }

    /// <summary>
    /// 修改模型坐标
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    /// <returns></returns>
    public static string ModelOffset(string modelTag,double x,double y,double z)
    {
        return $@"api.Model.offset({{ tag: '{JsString(modelTag)}', offset: [{x.ToString(CultureInfo.InvariantCulture)}, {y.ToString(CultureInfo.InvariantCulture)}, {z.ToString(CultureInfo.InvariantCulture)}] }});";
    }

    /// <summary>
    /// 修改模型旋转角度
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    /// <returns></returns>
    public static string ModelRotate(string modelTag, double x, double y, double z)
    {
        return $@"api.Model.rotate({{ tag: '{JsString(modelTag)}', rotate: [{x.ToString(CultureInfo.InvariantCulture)}, {y.ToString(CultureInfo.InvariantCulture)}, {z.ToString(CultureInfo.InvariantCulture)}] }});";
    }

    /// <summary>
    ///  获取模型偏移矩阵
    /// </summary>
    /// <returns></returns>
    public static string GetModelMatrix(string modelTag)
    {
        return @$"(async () => {{     try {{       const result = await api.Model.getMatrix({{ tag: '{JsString(modelTag)}' }});       return JSON.stringify(result);   }} catch (error) {{        return JSON.stringify({{ error: error.message }});    }}}})();";
    }

    /// <summary>
    /// 设置模型矩阵
    /// </summary>
    /// <param name="modelTag"></param>
    /// <param name="offsetMatrix"></param>
    /// <param name="rotateMatrix"></param>
    /// <returns></returns>
    public static string SetModelMatrix(string modelTag,string offsetMatrix,string rotateMatrix)
    {
        return @$"(async () => {{     try {{await api.Model.setMatrix({{  tag: '{JsString(modelTag)}',  offsetMatrix: [{offsetMatrix}],  rotateMatrix: [{rotateMatrix}],}});   }} catch (error) {{        return JSON.stringify({{ error: error.message }});    }}}})();";
    }

    #endregion

    #region 视角

    /// <summary>
    ///  模型相机视口切换
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static string SetStationaryViewPort(string type)
    {
        return $@"window.api.Camera.setStationaryViewPort({{type:""{JsString(type)}""}});";
    }

    /// <summary>
    /// 获取相机视角数据
    /// </summary>
    public static string getViewPort()
    {
        return $@"
                     (async () => {{
                         try {{
                             const result = await api.Camera.getViewPort();
                             return JSON.stringify(result); 
                         }} catch (error) {{
                             return JSON.stringify({{ error: error.message }}); 
                         }}
                     }})();
                 ";
    }

    /// <summary>
    /// 设置相机视角
    /// </summary>
    /// <param name="options"></param>
    /// <returns></returns>
    public static string setViewPort(string options)
    {

        return $@"api.Camera.setViewPort({options})";
    }
    
    /// <summary>
    /// 获取缩略图
    /// </summary>
    public static string getScreenShot()
    {
        return $@"
                     (async () => {{
                         try {{
                             const result = await api.Camera.saveScreenShot();
                             return result; 
                         }} catch (error) {{
                             return JSON.stringify({{ error: error.message }}); 
                         }}
                     }})();
                 ";
    }
    
    /// <summary>
    /// 视角定位
    /// </summary>
    /// <param name="position">包围盒中点[10.1, 42.6, 20.0]</param>
    /// <param name="center">包围盒相机视角</param>
    /// <returns></returns>
    public static string ZoomToPosition(string position,string center= "0,0,0")
    {
        return @$"api.Camera.zoomToPosition({{ position: [{position}], center: [{center}] }});";
    }
    #endregion

    #region 拾取

    /// <summary>
    /// 拾取UI组件监听
    /// </summary>
    public static string FeaturePick(string businessType="")
    {
        return $@"window.api.Public.event({{  event: 'LEFT_CLICK',  callback: function (click) {{    console.log(click.position);    window.api.Feature.getByEvent({{      position: click.position,      callback: function (json) {{           console.log(json);         if (json != undefined) {{           window.callbackHandler.getByEventCallBack(JSON.stringify(json),'{JsString(businessType)}')        }}      }},    }});  }},}}); ";
    }

    /// <summary>
    ///  单体化构件上色
    /// </summary>
    /// <param name="featureIds"></param>
    /// <param name="color"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public static string FeatureSetColor(string featureIds,string color = "rgb(255, 255, 255)",int type=0)
    {
        return $@"window.api.Feature.setColor({{featureIds: ""{JsString(featureIds)}"",color: ""{JsString(color)}"",type: ""{type.ToString(CultureInfo.InvariantCulture)}"",}});";
    }

    /// <summary>
    ///  单体化构件透明度设置
    /// </summary>
    /// <param name="featureIds"></param>
    /// <param name="alpha"></param>
    /// <returns></returns>
    public static string FeatureSetAlpha(string featureIds,double alpha)
    {
        return @$"window.api.Feature.setAlpha({{ featureIds: ""{JsString(featureIds)}"",alpha: {alpha.ToString(CultureInfo.InvariantCulture)},}});";
    }

    /// <summary>
    ///  单体化构件可见性设置
    /// </summary>
    /// <param name="featureIds"></param>
    /// <param name="visible"></param>
    /// <returns></returns>
    public static string FeatureSetVisible(string featureIds,bool visible)
    {
        return $@"window.api.Feature.setVisible({{featureIds: ""{JsString(featureIds)}"",visible: {visible.ToString().ToLower()}}});";
    }

    /// <summary>
    /// 构件定位
    /// </summary>
    /// <param name="featureId"></param>
    /// <returns></returns>
    public static string FeatureZoomTo(string featureId)
    {
        return $@"window.api.Feature.zoomTo({{featureIds: ""{JsString(featureId)}"",}});";
    }

    /// <summary>
    /// 单体化穿透
    /// </summary>
    /// <param name="featureId"></param>
    /// <returns></returns>
    public static string SetTopRenderFeatureIds(string featureId)
    {
        return $@"(async () => {{         try {{            await api.Feature.setTopRenderFeatureIds({{                          featureIds: '{JsString(featureId)}',                          highlightAlpha: '0.1',                        }});          }} catch (error) {{             console.error(error);          }}     }})();";
    }

    /// <summary>
    /// 清除穿透
    /// </summary>
    /// <returns></returns>
    public static string ClearTopRenderFeatureIds()
    {
        return $@"(async () => {{         try {{            await api.Feature.clearTopRenderFeatureIds();         }} catch (error) {{             console.error(error);          }}     }})();";
    }

    #endregion

    #region 通用

    /// <summary>
    /// 清除场景
    /// </summary>
    /// <returns></returns>
    public static string ClearScene()
    {
        return $@"window.api.Public.clearScene();";
    }
    
    /// <summary>
    /// 场景添加坐标系控制轴
    /// </summary>
    /// <returns></returns>
    public static string AddAxisHelper(string id,string origin= "[0,0,0]",double length = 20,bool isRemove = false)
    {
        return $@"window.api.Public.addAxisHelper({{id:""{JsString(id)}"",origin:{origin},length:{length.ToString(CultureInfo.InvariantCulture)},isRemove: {isRemove.ToString().ToLower()},}});";
    }
    
    #endregion

    #region 坐标拾取

    /// <summary>
    /// 坐标拾取监听
    /// </summary>
    /// <param name="coordinateType"> 0:x y z坐标系  1:经度 纬度 高度</param>
    /// <returns></returns>
    public static string PickupCoordinate(string businessType, int coordinateType)
    {
        return $@"api.Public.event({{event:'LEFT_CLICK',callback:(res)=>{{  api.Public.pickupCoordinate({{     position: res.position,     coordinateType:{coordinateType.ToString(CultureInfo.InvariantCulture)} }}).then(position => {{     if (position && position.position) {{         console.log(position.position);         window.callbackHandler.pickupCoordinateCallBack('{JsString(businessType)}',position.position.join(','))     }} }}); }}}});";
    }
    
    
    /// <summary>
    /// 关闭坐标拾取
    /// </summary>
    /// <returns></returns>
    public static string clearHandler()
    {
        return $@"api.Public.clearHandler();";
    }

    /// <summary>
    /// 添加标记点
    /// </summary>
    /// <param name="id"></param>
    /// <param name="points"></param>
    /// <param name="top"></param>
    /// <param name="scale"></param>
    /// <param name="color"></param>
    /// <returns></returns>
    public static string DrawPoint(string id, List<double> points,bool top=false,double scale=1,string color= "#ffff00")
    {
        return $@"api.Public.drawPoint({{   id:""{JsString(id)}"",   positions:[{string.Join(",", points.Select(p => p.ToString(CultureInfo.InvariantCulture)))}],   scale:{scale.ToString(CultureInfo.InvariantCulture)},   color: ""{JsString(color)}"",   top: {top.ToString().ToLower()}}});";
    }
    
    /// <summary>
    /// 删除标记点
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static string RemovePoint(string id)
    {
        return $@"api.Public.removePoint({{     id: ""{JsString(id)}"",   }});";
    }
    #endregion

    #region 测量工具

    /// <summary>
    /// 两点测量
    /// </summary>
    public static string MeasurementDistance(string id,string points, bool mouseMoveAdsorbVertex = false, bool showXYZ = false)
    {
        var js = string.Empty;
        if (string.IsNullOrEmpty(points))
        {
            js = $@"api.Measurement.distance({{  mouseMoveAdsorbVertex: {mouseMoveAdsorbVertex.ToString().ToLower()},  showXYZ: {showXYZ.ToString().ToLower()},  callback: (json) => {{      console.log(json);   }},}});";
        }
        else
        {
            js = $@"api.Measurement.distance({{  id: ""{JsString(id)}"",  mouseMoveAdsorbVertex: {mouseMoveAdsorbVertex.ToString().ToLower()},  showXYZ: {showXYZ.ToString().ToLower()},  points: {points},  callback: (json) => {{      console.log(json);   }},}});";
        }
        
        return js;
    }
    
    public static string MeasurementDistance(bool mouseMoveAdsorbVertex=false,bool showXYZ=false,bool showNormalPlane=true,string businessType="",bool isclearAllTrace=true)
    {
        return $@"window.api.Measurement.distanceDrag({{mouseMoveAdsorbVertex: {mouseMoveAdsorbVertex.ToString().ToLower()},showXYZ: {showXYZ.ToString().ToLower()},showNormalPlane: {showNormalPlane.ToString().ToLower()},isclearAllTrace: {isclearAllTrace.ToString().ToLower()},callback: (json) => {{   console.log(json);    window.callbackHandler.measurementDistanceCallBack(JSON.stringify(json),'{JsString(businessType)}') }},}});";
    }

    /// <summary>
    /// 清除所有测量轨迹
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static string MeasurementClearAll(string id="")
    {
        if (string.IsNullOrEmpty(id))
        {
            return "api.Measurement.clearAllTrace();";

        }

        return $"api.Measurement.clearAllTrace({{id:\"{JsString(id)}\"}});";
    }


    /// <summary>
    /// 点面测量
    /// </summary>
    /// <param name="mouseMoveAdsorbVertex"></param>
    /// <returns></returns>
    public static string MeasurementPointToFace(bool mouseMoveAdsorbVertex)
    {
        return $@"window.api.Measurement.pointToFace({{mouseMoveAdsorbVertex: {mouseMoveAdsorbVertex.ToString().ToLower()},callback: (json) => {{  console.log(json); }},}});";
    }
    
    /// <summary>
    /// 最短距离测量
    /// </summary>
    /// <param name="type"> meter米 centimeter厘米 </param>
    /// <returns></returns>
    public static string MeasurementMinDistance(string type="meter")
    {
        return $@"window.api.Measurement.minDistance({{type: '{JsString(type)}',callback: (json) => {{  console.log(json); }},}});";
    }
    
    /// <summary>
    /// 面积测量
    /// </summary>
    /// <param name="mouseMoveAdsorbVertex"></param>
    /// <param name="isAddLab"></param>
    /// <returns></returns>
    public static string MeasurementArea(bool mouseMoveAdsorbVertex,bool isAddLab)
    {
        return $@"window.api.Measurement.area({{mouseMoveAdsorbVertex: {mouseMoveAdsorbVertex.ToString().ToLower()},isAddLab: {isAddLab.ToString().ToLower()},callback: (json) => {{  console.log(json); }},}});";
    }
    
    /// <summary>
    /// 关闭测量工具
    /// </summary>
    /// <returns></returns>
    public static string MeasurementExit()
    {
        return @"window.api.Measurement.exit();";
    }
    
    #endregion

    #region 剖切功能
    
    /// <summary>
    /// 初始化裁切
    /// </summary>
    public static string initClippingSystem(bool clipShadows= true)
    {
        return $@"window.api.Plugin.initClippingSystem({{clipShadows: {clipShadows.ToString().ToLower()},}})";
    }
    
    /// <summary>
    /// 初始化裁切模型
    /// </summary>
    /// <returns></returns>
    public static string appendClippingModel(List<string> models)
    {
        string modelsJson = "[" + string.Join(",", models.Select(m => $"\"{JsString(m)}\"")) + "]";

        return $@"window.api.Plugin.appendClippingModel({{ modelIds: {modelsJson} }})";
    }
    /// <summary>
    /// 清除不带face的剖切面
    /// </summary>
    /// <returns></returns>
    public static string removeAllClippingPlane()
    {
        return $@"window.api.Plugin.removeAllClippingPlane();";
    }

    /// <summary>
    /// 清除带face的剖切面
    /// </summary>
    /// <returns></returns>
    public static string closeClip(string modelTag)
    {
        return $@"window.api.Model.closeClip({{ tag: ""{JsString(modelTag)}"" }});";
    }
    
    /// <summary>
    /// 添加剖切模型
    /// </summary>
    /// <param name="modelTag"></param>
    /// <returns></returns>
    public static string AppendClippingModel(List<string> modelTag)
    {
        return $@"window.api.Plugin.appendClippingModel({{ modelIds: [{string.Join(",", modelTag.Select(s=>$"\"{JsString(s)}\""))}] }})";
    }

    /// <summary>
    /// 剖切退出
    /// </summary>
    /// <returns></returns>
    public static string clippingExit()
    {
        return $@"
                     (async () => {{
                         try {{
                             const result = await window.api.Plugin.clippingExit();                            
                         }} catch (error) {{
                             console.error(error);
                         }}
                     }})();
                 ";
    }

    /// <summary>
    /// 获取剖切的数据
    /// </summary>
    /// <returns></returns>
    public static string getClippingData()
    {
        return $@"
                     (async () => {{
                         try {{
                             const result = await api.Plugin.getClippingData();
                             return JSON.stringify(result); 
                         }} catch (error) {{
                             return JSON.stringify({{ error: error.message }}); 
                         }}
                     }})();
                 ";
    }

    /// <summary>
    /// 恢复剖切的数据
    /// </summary>
    /// <returns></returns>
    public static string resetClippingData(string data,bool isClipState=true)
    {
        return $@"api.Plugin.resetClippingData({{  data: '{JsString(data)}',  isClipState: {isClipState.ToString().ToLower()},}}).then((ids) => {{   console.log(ids); }});";
    }

    /// <summary>
    /// 剖切盒初始化
    /// </summary>
    /// <param name="callbackId"></param>
    /// <param name="modelId"></param>
    /// <returns></returns>
    public static string initClippingBox(string callbackId,List<string> modelId)
    {
        string modelsJson = "[" + string.Join(",", modelId.Select(m => $"\"{JsString(m)}\"")) + "]";

        return @$"(async () => {{try {{    const result = await api.Plugin.initClippingBox({{                   tags: {modelsJson},                   callback: () => {{                       console.log('剖切框初始化完成');                    }}               }}); }} catch (error) {{    console.error(error); }}}})();";
    }

    /// <summary>
    /// 剖切盒初始化控制
    /// </summary>
    /// <param name="callbackId"></param>
    /// <param name="enableClip"></param>
    /// <param name="enableBoxTranslate"></param>
    /// <param name="enableBoxRotate"></param>
    /// <param name="enableBoxScale"></param>
    /// <returns></returns>
    public static string setClippingBoxConfig(string callbackId,bool enableClip,bool enableBoxTranslate,bool enableBoxRotate,bool enableBoxScale)
    {
        return @$"(async () => {{try {{window.api.Plugin.setClippingBoxConfig({{functionID: ""{JsString(callbackId)}"",enableClip: {enableClip.ToString().ToLower()},enableBoxTranslate: {enableBoxTranslate.ToString().ToLower()},enableBoxRotate: {enableBoxRotate.ToString().ToLower()},enableBoxScale: {enableBoxScale.ToString().ToLower()}   }});}} catch (error) {{    console.error(error)}}}})();";
    }

    /// <summary>
    /// 切换剖切广平面平移状态
    /// </summary>
    /// <param name="callbackId"></param>
    /// <param name="enableBoxTranslate"></param>
    /// <returns></returns>
    public static string setClippingCtrlState(string callbackId, bool enableBoxTranslate)
    {
        return $@"window.api.Plugin.setCtrlState({{functionID: ""{JsString(callbackId)}"",state: {enableBoxTranslate.ToString().ToLower()}}});";
    }

    /// <summary>
    /// 剖切盒移动速度
    /// </summary>
    /// <param name="callbackId"></param>
    /// <param name="speed"></param>
    /// <returns></returns>
    public static string setClippingBoxSpeed(string callbackId, double speed)
    {
        return @$"(async () => {{try {{window.api.Plugin.setClippingBoxSpeed({{functionID: ""{JsString(callbackId)}"",speed: {speed.ToString(CultureInfo.InvariantCulture)},   }});}} catch (error) {{    console.error(error)}}}})();";
    }
    
    /// <summary>
    /// 剖切盒退出
    /// </summary>
    /// <returns></returns>
    public static string clippingBoxExit()
    {
        return @"(async () => {try {    const result = await window.api.Plugin.clippingBoxExit(); } catch (error) {    console.error(error); }})();";
    }

    /// <summary>
    /// 切换模型剖切状态
    /// </summary>
    /// <param name="modelTag"></param>
    /// <returns></returns>
    public static string Clip(string modelTag,string type,double value)
    {
        return $@"window.api.Model.clip({{ tag: ""{JsString(modelTag)}"", type: ""{JsString(type)}"", value: {value.ToString(CultureInfo.InvariantCulture)} }});";
    }
    
    /// <summary>
    /// 获取剖切盒状态
    /// </summary>
    /// <param name="businessType"></param>
    /// <returns></returns>
    public static string getBoxClippingState(string businessType)
    {
        return $@"api.Plugin.getBoxClippingState({{      callback: (state) => {{        console.log(state);         window.callbackHandler.getBoxClippingStateCallBack('{JsString(businessType)}',JSON.stringify(state))      }},    }});";
    }

    /// <summary>
    /// 恢复剖切盒初始状态
    /// </summary>
    /// <param name="boxClipState"></param>
    /// <returns></returns>
    public static string restoreBoxClippingState(string boxClipState) 
    {
        return $@"api.Plugin.restoreBoxClippingState({{state: JSON.parse('{JsString(boxClipState)}')}});";
    }
    
    /// <summary>
    /// 剖切面是否可见
    /// </summary>
    /// <param name="visible"></param>
    /// <returns></returns>
    public static string SetPlanesFaceVisible(bool visible)
    {
        return $@"api.Plugin.setPlanesFaceVisible({{ visible: {visible.ToString().ToLower()} }});";
    }
    
    /// <summary>
    /// 剖切框隐藏
    /// </summary>
    /// <returns></returns>
    public static string HiddenClipBox()
    {
        return $@"api.Plugin.setPlanesFaceVisible({{ visible: ""none"" }});";
    }
    #endregion

    #region 场景
    /// <summary>
    /// cesium天空盒
    /// </summary>
    /// <returns></returns>
    public static string SetSkyBox(string value)
    {
        return $@"window.api.Effect.setSkyBox({{environmentType: ""HDR"",environmentName: ""{JsString(value)}""}})";
    }
    
    /// <summary>
    /// cesium背景色
    /// </summary>
    /// <returns></returns>
    public static string SetSkyBoxColor(string value)
    {
        return $@"window.api.Effect.setSkyBox({{environmentType: ""COLOR"",backgroundColor: ""{JsString(value)}""}})";
    }

    /// <summary>
    ///  启动场景Fxaa抗锯齿
    /// </summary>
    /// <returns></returns>
    public static string EnableEffect(bool enabled)
    {
        return $@"window.api.Effect.enableEffect({{enabled: {enabled.ToString().ToLower()},enhanced: {enabled.ToString().ToLower()},hueSaturation: {{    enabled: false,    hue: 1.0,    saturation: 3}},brightness: {{    enabled: false,    brightness: 0.1,    contrast: 0.1}}}})";
    }

    /// <summary>
    /// 场景参数设置
    /// </summary>
    /// <param name="backgroundIntensity"> 场景背景光强度，预计取值0到2，0为全黑</param>
    /// <param name="environmentIntensity"> 场景环境光强度，取值0到3</param>
    /// <returns></returns>
    public static string SetBackgroundConfig(double backgroundIntensity,double environmentIntensity)
    {
        return $@"window.api.Effect.setBackgroundConfig({{backgroundIntensity: {backgroundIntensity.ToString(CultureInfo.InvariantCulture)},environmentIntensity: {environmentIntensity.ToString(CultureInfo.InvariantCulture)},mappingMode: 3,backgroundBlurriness: 0}})";
    }
    #endregion

    #region 特效
    
    /// <summary>
    /// 添加围栏特效
    /// </summary>
    public static string AddWallEffect(string id, List<double> points, string color, double height, bool close)
    {
        return $@"api.Effect.addWallEffect({{     id: ""{JsString(id)}"",      points: [{string.Join(",", points.Select(p => p.ToString(CultureInfo.InvariantCulture)))}],      color: ""{JsString(color)}"",     height: {height.ToString(CultureInfo.InvariantCulture)},     close: {close.ToString().ToLower()},   }});";
    }   
    
    /// <summary>
    /// 移除围栏特效
    /// </summary>
    public static string RemoveWallEffect(string id)
    {
        return $@"api.Effect.removeWallEffect({{     id: ""{JsString(id)}"",   }});";
    }

     /// <summary>
     /// 添加扩散特效
     /// </summary>
     /// <param name="id"></param>
     /// <param name="centerPoint"></param>
     /// <param name="color"></param>
     /// <param name="size"></param>
     /// <param name="speed"></param>
     /// <returns></returns>
     public static string AddRipplesPoint(string id, List<double> centerPoint, string color, double size, double speed)
    {
        return $@"api.Effect.addRipplesPoint({{     id: ""{JsString(id)}"",      point: [{string.Join(",", centerPoint.Select(p => p.ToString(CultureInfo.InvariantCulture)))}],      color: ""{JsString(color)}"",     size: {size.ToString(CultureInfo.InvariantCulture)},     speed : {speed.ToString(CultureInfo.InvariantCulture)},   }});";
    }   
    
    /// <summary>
    /// 移除扩散特效
    /// </summary>
    /// <param name="id"></param>
    public static string RemoveRipplesPoint(string id)
    {
        return $@"api.Effect.removeRipplesPoint({{     id: ""{JsString(id)}"",   }});";
    }
    #endregion


    #region 二维联动
    /// <summary>
    /// 打开2D地图
    /// </summary>
    /// <param name="modelId"></param>
    /// <returns></returns>
    public static string MapNavigator2D(string modelId)
    {
        var js = new StringBuilder();

        js.Append("const options = {");
        js.Append("  styleType: 'Webpage',");
        js.Append("  insertBefore: false,");
        js.Append("  autoCorrelate: true, ");
        js.Append($"  modelId:'{JsString(modelId)}' ,");
        js.Append("  featureId: '',");
        js.Append("  backgroundColor: 0x25394c, ");

        js.Append("  onCadSceneInit: () => {");
        js.Append("      console.log('二维初始化完成');");
        js.Append("  },");

        js.Append("  onCadSelectionRevitId: (revitId) => {");
        js.Append("      console.log('二维场景拾取revitId是', revitId);");
        js.Append("  },");
        js.Append("};");

        js.Append("api.Model.mapNavigator2D(options);");

        return js.ToString();
    }

    /// <summary>
    /// 加载2D模型
    /// </summary>
    /// <param name="drawingPath"></param>
    /// <returns></returns>
    public static string mapNavigator2DOpenDrawing(string drawingPath)
    {
        var js = new StringBuilder();

        js.Append("api.Model.mapNavigator2DOpenDrawing({");
        js.Append($"url: '{JsString(drawingPath)}',");
        js.Append("callback: function(cadTag) {");
        js.Append("              console.log('Cad 加载', cadTag);");
        js.Append("            },");
        js.Append("});");
        
        return js.ToString();
    }

    /// <summary>
    /// 二维选中三维
    /// </summary>
    /// <returns></returns>
    public static string mapNavigator2DSelectRevit()
    {
        var js = new StringBuilder();

        js.Append("api.Public.event({");
        js.Append(" event: 'LEFT_CLICK',");

        js.Append(" callback: function (click) {");
        js.Append("  api.Feature.getByEvent({");
        js.Append("    position: click.position,");
        js.Append("    callback: function(json)");
        js.Append("     {");
        js.Append("     if (json != undefined)");
        js.Append("       {");
        js.Append("        let featureId = json.id;");
        js.Append("        let revitId;");
        js.Append("        var arr = featureId.split('^');");
        js.Append("        if (arr.length > 1)");
        js.Append("        {");
        js.Append("            revitId = arr[arr.length - 1];");
        js.Append("        }");
        js.Append("        else");
        js.Append("        {");
        js.Append("            revitId = arr[0];");
        js.Append("        }");
        js.Append("         console.log('三维场景拾取revitId是', revitId);");
        js.Append("         api.Model.mapNavigator2DSelectRevit({ revitId });");
        js.Append("         }");
        js.Append("        },");
        js.Append("      });");
        js.Append("    },");
        js.Append("  }); ");

        return js.ToString();
    }

    /// <summary>
    /// 退出二维联动
    /// </summary>
    /// <returns></returns>
    public static string mapNavigator2DExit()
    {
        return @"api.Model.mapNavigator2DExit();";
    }
    #endregion

    #region 加载地球
    /// <summary>
    /// 加载地球地图
    /// </summary>
    /// <param name="openEarth"></param>
    /// <param name="openTerrain"></param>
    /// <returns></returns>
    public static string SetGisState(bool openEarth = false,bool openTerrain=false)
    {
        return $@"api.Public.setGisState({{ openEarth: {openEarth.ToString().ToLower()}, openTerrain: {openTerrain.ToString().ToLower()} }});";
    }

    /// <summary>
    /// 加载地图
    /// </summary>
    /// <param name="mapSource"></param>
    /// <returns></returns>
    public static string SetMapSource(string mapSource = "arcgis")
    {
        return @$"(async () => {{     try {{       await api.Public.setMapSource({{ mapSource: ""{JsString(mapSource)}"" }});   }} catch (error) {{    }}}})();";
    }
    
    /// <summary>
    /// 添加加载自定义地图
    /// </summary>
    /// <param name="id"></param>
    /// <param name="mapUrl"></param>
    /// <param name="flyTo"></param>
    /// <returns></returns>
    public static string AddCustomMapSource(string id,string mapUrl, bool flyTo = false)
    {
        return $@"api.Public.addCustomMapSource({{id: '{JsString(id)}', mapUrl: '{JsString(mapUrl)}',flyTo: {flyTo.ToString().ToLower()} }});";
    }
    
    /// <summary>
    /// 移除自定义地图
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static string RemoveCustomMapSource(string id)
    {
        return $@"api.Public.removeCustomMapSource({{id: '{JsString(id)}'}});";
    }
    
    /// <summary>
    /// 加载地上地形
    /// </summary>
    /// <param name="terrainUrl"></param>
    /// <param name="flyTo"></param>
    /// <param name="openTerrain"></param>
    /// <returns></returns>
    public static string SetTerrainSource(string terrainUrl, bool flyTo = true,bool openTerrain=true)
    {
        return $@"api.Public.setTerrainSource({{     openTerrain: {openTerrain.ToString().ToLower()},     flyTo: {flyTo.ToString().ToLower()},     terrainUrl: ""{JsString(terrainUrl)}"",   }});";
    }
    #endregion  

    #region 点云渲染

    /// <summary>
    /// 加载ktx文件
    /// </summary>
    /// <param name="modelTag">模型标识</param>
    /// <param name="modelPath">模型路径</param>
    /// <param name="viewpointData">spc点数据</param>
    /// <param name="flyTo">是否聚焦</param>
    /// <param name="isAdd">是否使用新窗口打开</param>
    /// <returns></returns>
    public static string AddSplats(string modelTag, string modelPath, string viewpointData = "", bool flyTo = true, bool isAdd = false)
    {
        string js;
        js = $@"window.api.Model.addSplats({{" +
             $@"tag: ""{JsString(modelTag)}""," +
             $@"url: ""{JsString(modelPath)}""," +
             $@"flyTo: {flyTo.ToString().ToLower()}," +
             $@"sse: 16,enableCache: false," +
             $@"callback: (res) => {{" +
             $@"    console.log(res, '模型加载完成回调!');" +
             $@"    window.callbackHandler.loadModelCallBack('{JsString(modelTag)}','{JsString(viewpointData)}')}}}});";

        return js;
    }

    #endregion

    #region Label标签

    /// <summary>
    /// 添加HTML文本标签
    /// </summary>
    /// <returns></returns>
    public static string AddHtmlLabel(string id,string html, string position, string offset, double maxDistance = 0)
    {
        return $@"api.Label.addHtmlLabel({{        id: '{JsString(id)}',        position: [{position}],        offset: [{offset}],        maxDistance: {maxDistance.ToString(CultureInfo.InvariantCulture)},        innerHTML: ""{JsString(html)}"",      }});";
    }
    
    
    /// <summary>
    /// 修改标签内容
    /// </summary>
    /// <param name="id"></param>
    /// <param name="html"></param>
    /// <returns></returns>
    public static string UpdateHtmlLabel(string id, string html)
    {
        return $"api.Label.updateHtmlLable({{ id: \"{JsString(id)}\", innerHTML: \"{JsString(html)}\" }});";
    }
    
    /// <summary>
    /// 移除标签
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static string RemoveHtmlLabel(string id)
    {
        return $@"api.Label.removeHtmlLabel({{
  id: '{JsString(id)}',
}});";
    }

    #endregion

    /// <summary>
    /// 转义为JS字符串字面量内容
    /// </summary>
    private static string JsString(string value)
    {
        return HttpUtility.JavaScriptStringEncode(value);
    }
}
