/*
 * Builds a tracking head from the first non-port child mesh under the panel root. The thinnest
 * axis of its "Solar cell" mesh gives the face normal. A hinge is inserted above the panel's
 * footprint, and a cube foot and mast are added beneath it. Each PowerPort is rebuilt as a cube
 * socket with a cable anchor, an outward point and a trigger sphere. If any lookup fails, Start
 * returns early, and Update then does nothing.
 */
using UnityEngine;
namespace MissionMoon
{
// Mounts the panel on a mast and slowly turns it towards the sun;
// while the sun is below the horizon it returns to its rest pose.
public sealed class SolarPanelTracker : MonoBehaviour
{
    Transform pivot; Vector3 localNormal; Quaternion rest;
    Material alloy,dark,orange;

    void Start()
    {
        Transform source=null;
        // Uses the first child that has a mesh and no PowerPort.
        foreach(Transform child in transform)if(!child.GetComponent<PowerPort>()&&child.GetComponentInChildren<MeshFilter>()){source=child;break;}
        if(!source)return;
        MeshFilter cell=null;
        foreach(var filter in source.GetComponentsInChildren<MeshFilter>())if(filter.name.StartsWith("Solar cell")){cell=filter;break;}
        if(!cell)return;
        var renderers=source.GetComponentsInChildren<Renderer>();if(renderers.Length==0)return;
        Bounds bounds=renderers[0].bounds;
        foreach(var renderer in renderers)bounds.Encapsulate(renderer.bounds);
        Vector3 size=cell.sharedMesh.bounds.size;
        // Takes the cell mesh's smallest extent as the normal. For example, a size of (1, 0.02,
        // 0.6) picks up. The normal is then flipped to point upward.
        Vector3 axis=size.x<size.y&&size.x<size.z?Vector3.right:size.y<size.z?Vector3.up:Vector3.forward;
        axis=cell.transform.TransformDirection(axis).normalized;if(axis.y<0)axis=-axis;
        Vector3 support=new Vector3(bounds.center.x,bounds.min.y,bounds.center.z);
        // The mast is at least 0.65 high. Otherwise it is the bounds' half-diagonal plus 0.15, so
        // extents of (0.6, 0.1, 0.4) give about 0.88.
        float mastHeight=Mathf.Max(.65f,bounds.extents.magnitude+.15f);

        pivot=new GameObject("Sun tracking hinge").transform;pivot.SetParent(transform,true);
        pivot.position=support+Vector3.up*mastHeight;
        // Centring the panel on the hinge before reparenting makes it turn about its own centre.
        source.position+=pivot.position-bounds.center;source.SetParent(pivot,true);
        // The normal is stored in hinge space and the rest rotation is captured before any
        // turning.
        localNormal=pivot.InverseTransformDirection(axis);rest=pivot.rotation;
        alloy=MakeMaterial(new Color(.42f,.48f,.52f),.65f);dark=MakeMaterial(new Color(.035f,.05f,.065f),.2f);orange=MakeMaterial(new Color(.85f,.27f,.055f),.3f);
        Vector3 local=transform.InverseTransformPoint(support);
        Part("Tracker foot",transform,local+Vector3.up*.04f,new Vector3(.55f,.08f,.48f),alloy);
        Part("Tracker mast",transform,local+Vector3.up*(mastHeight*.5f),new Vector3(.12f,mastHeight,.12f),alloy);
        foreach(var port in GetComponentsInChildren<PowerPort>(true))
        {
            // The port's original children are hidden and replaced by the cube parts below.
            foreach(Transform child in port.transform)child.gameObject.SetActive(false);
            port.transform.localPosition=local+new Vector3(0,.26f,-.14f);port.transform.localRotation=Quaternion.identity;
            Part("Socket housing",port.transform,Vector3.zero,new Vector3(.25f,.22f,.16f),alloy);
            Part("Socket safety rim",port.transform,new Vector3(0,0,-.086f),new Vector3(.19f,.16f,.025f),orange);
            Part("Recessed cable socket",port.transform,new Vector3(0,0,-.102f),new Vector3(.125f,.1f,.016f),dark);
            for(int side=-1;side<=1;side+=2)Part("Socket contact",port.transform,new Vector3(side*.03f,0,-.114f),new Vector3(.012f,.04f,.009f),alloy);
            port.anchor=new GameObject("Cable connection").transform;port.anchor.SetParent(port.transform,false);port.anchor.localPosition=new Vector3(0,0,-.125f);
            port.outward=new GameObject("Cable outward").transform;port.outward.SetParent(port.transform,false);port.outward.localPosition=new Vector3(0,0,-.3f);
            var volume=port.gameObject.AddComponent<SphereCollider>();volume.isTrigger=true;volume.radius=.18f;
        }
    }

    void Update()
    {
        if(!pivot)return;
        var day=LunarDayNight.Instance;Quaternion target=rest;
        // The sun must be more than 0.02 above the horizon. The target rotates the rest pose so
        // the panel normal points at the sun.
        if(day&&day.SunDirection.y>.02f)target=Quaternion.FromToRotation(rest*localNormal,day.SunDirection)*rest;
        // Turns at most 12° per second.
        pivot.rotation=Quaternion.RotateTowards(pivot.rotation,target,12*Time.deltaTime);
    }
    static Material MakeMaterial(Color color,float metallic){var material=new Material(Shader.Find("Universal Render Pipeline/Lit")){color=color};material.SetFloat("_Metallic",metallic);material.SetFloat("_Smoothness",.4f);return material;}
    /// <summary>
    /// Cube primitives keep their default box colliders.
    /// </summary>
    static void Part(string name,Transform parent,Vector3 position,Vector3 scale,Material material){var part=GameObject.CreatePrimitive(PrimitiveType.Cube);part.name=name;part.transform.SetParent(parent,false);part.transform.localPosition=position;part.transform.localScale=scale;part.GetComponent<Renderer>().sharedMaterial=material;}
    /// <summary>
    /// The three materials are created in Start, and all of them are destroyed here.
    /// </summary>
    void OnDestroy(){if(alloy)Destroy(alloy);if(dark)Destroy(dark);if(orange)Destroy(orange);}
}
}
