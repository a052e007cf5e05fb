/*
 * Shows one ad image and reports whether it is on screen. In 2D mode the image goes into a UI
 * Image as a sprite; in 3D mode it becomes the main texture of the renderer's material. Start
 * hides the 2D image and registers with the analytics manager, then with the ad manager, which
 * calls ReloadAd straight away with media for this inventory id. ReloadAd decodes PNG bytes, swaps
 * the new image in, destroys the previous texture and sprite, and marks the content updated.
 * OnDestroy unregisters from whichever managers still exist.
 */
using UnityEngine;
using BelbeTia.AnalyticsServer;

namespace CalteTro
{
    public class AdBillboard : MonoBehaviour,IAdObject
    {				
		public enum BillboardType { Billboard2D, Billboard3D }

        public string inventoryId;
		public BillboardType billboardType;

		public string InventoryId {
			get {
				return inventoryId;
			}
			set {
				inventoryId = value;
			}
		}
		public string AssignmentId {
            get;
            set;
		}

        public float ExposureTime {
            get;
            set;
        }

		public bool IsVisible {
			get {
                // 2D counts as visible only when all four world corners lie inside the pixel rect
                // (0,0)–(Screen.width, Screen.height), so on a 1920x1080 screen a corner at (1930,
                // 500) makes it false. 3D counts as visible when the renderer bounds touch
                // Camera.main's frustum, so partial visibility counts.
                if (billboardType == BillboardType.Billboard2D) {
                    // 2D visibility determination via Canvas
                    Rect screenRect = new Rect(0, 0, Screen.width, Screen.height);

                    // Get corners in world space
                    Vector3[] corners = new Vector3[4];
                    GetComponent<RectTransform>().GetWorldCorners(corners);
                   
                    // loop through corners
                    foreach (Vector3 v in corners) {
                        if ( ! screenRect.Contains(v) ) {
                            return false;
                        }
                    }
                    return true;
                } else if (billboardType == BillboardType.Billboard3D) {
                    // 3D visibility determination via camera frustrum
                    return GeometryUtility.TestPlanesAABB(
                        GeometryUtility.CalculateFrustumPlanes(Camera.main),
                        GetComponent<Renderer>().bounds);
                }

                // Reached only by a BillboardType value that is neither enum member.
                return false;
			}
		}

        public bool PreviouslyVisible {
            get;
            set;
        }

        public bool ContentUpdated {
            get;
            set;
        }

        // The texture and sprite made for the ad shown now, released when the next ad replaces them.
        private Texture2D adTexture;
        private Sprite adSprite;

        private bool initialized = false;
        public bool Initialized {
            get {
                return initialized;
            }
        }

        void Start()
		{
            // ContentUpdated first becomes true inside ReloadAd.
            ContentUpdated = false;
            PreviouslyVisible = false;

            Debug.Log("AdBillboard start");
            // The image stays transparent until ReloadAd sets its color to white.
            if (billboardType == BillboardType.Billboard2D) {
                UnityEngine.UI.Image theImage = GetComponent<UnityEngine.UI.Image>();

                if (theImage != null) {
                    theImage.color = Color.clear;
                }
            }

            AnalyticsManagerUnity.Instance.RegisterAdObject(this);
            // Must come after registration with the analytics manager, because this call loads and
            // shows the first ad before Start returns.
            AdManagerUnity.Instance.RegisterAdObject(gameObject);
		}

        void Update()
        {
        }

        public void ReloadAd(byte[] pngBytes)
        {
            Debug.Log("ReloadAd start");
            // Null media leaves the current ad and Initialized unchanged, so the ad manager
            // retries on each refresh while Initialized is false.
            if (pngBytes == null) {
                return;
            }

            // load texture
            Texture2D texture = new Texture2D(2, 2);
            // LoadImage resizes the 2x2 placeholder to the decoded image's size.
            texture.LoadImage(pngBytes);

            if (billboardType == BillboardType.Billboard2D) {
                UnityEngine.UI.Image theImage = GetComponent<UnityEngine.UI.Image>();
                // Without an Image the new texture is destroyed, and the previous ad stays shown.
                if (theImage == null) {
                    Debug.LogError("adbillboard no original image component");
                    Destroy(texture);
                    return;
                }
                theImage.color = Color.white;

                // replace image texture for current sprite
                Sprite sprite = Sprite.Create(texture, 
                    new Rect(0.0f, 0.0f, texture.width, texture.height), 
                    new Vector2 (0.0f, 0.0f));
                // The sprite covers the whole texture, with its pivot at the bottom-left corner.
                // The old sprite is destroyed only after the new one is assigned.
                theImage.sprite = sprite; 
                if (adSprite != null) {
                    Destroy(adSprite);
                }
                adSprite = sprite;
            } else {
                // replace material with one that represents the loaded image data
                GetComponent<Renderer>().material.mainTexture = texture;
            }
            // In both modes the previous texture is released only after its replacement is in
            // place.
            if (adTexture != null) {
                Destroy(adTexture);
            }
            adTexture = texture;

            ContentUpdated = true;

            initialized = true;
        }
      
        void OnDestroy()
        {
            AdManagerUnity adManager = AdManagerUnity.Instance;
            // Instance returns null once quitting has started, so either manager may be gone here.
            if (adManager != null) {
                adManager.UnregisterAdObject(gameObject);
            }

            AnalyticsManagerUnity analyticsManager = AnalyticsManagerUnity.Instance;
            if (analyticsManager != null) {
                analyticsManager.UnregisterAdObject(this);
            }
        }
    }
}
